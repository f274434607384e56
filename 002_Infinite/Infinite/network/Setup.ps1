# Infinite setup entry: the client hands this path to portable/SetupCompat.exe, which checks it and never runs it.
