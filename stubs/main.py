# Stand-in for the app's own main.py: prints its working folder and its arguments, and exits with
# the number after --exit (0 without it).
import json
import os
import sys

args = sys.argv[1:]
print("cwd " + os.getcwd())
print("args " + json.dumps(args))
sys.exit(int(args[args.index("--exit") + 1]) if "--exit" in args else 0)
