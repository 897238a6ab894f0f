# Stand-in for the companion app's app/updates.py: only the version that Setup reads.
VERSION='1.5.11'
