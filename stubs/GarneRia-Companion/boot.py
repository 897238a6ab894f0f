# Stand-in for the companion app's boot.py.
