"""Stand-in for the setup worker that Setup runs from its payload.

The real worker authenticates the game ISO, extracts and converts its resources and builds the
campaign states. This plain worker checks its inputs and lays down the program files that the
payload carries, with the records that Removal and the launcher read:

  install.py validate-media DEST SOURCE
  install.py validate-location DEST install|repair
  install.py validate-codecs DEST ZIP|auto
  install.py validate-unicorn DEST WHL|auto
  install.py install DEST SOURCE [CODEC] [--unicorn-wheel W] [--frida-wheel F] [--import-data DIR]
             [--english-election] --license-consent TOKEN
  install.py repair DEST

It prints "STEP <text>" and "WORK <n> <total>" lines; the last stderr line is the error Setup
shows. Exit 0 is success, 3 a cancel (cancel.request in the working folder), 2 a failure.
"""
import hashlib
import json
import os
import shutil
import sys
import uuid
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
PROGRAMS = os.path.join(HERE, "programs")
MANIFEST = "Game/candidate-manifest.json"


class Failure(Exception):
    pass


class Cancelled(Exception):
    pass


def step(text):
    check_cancel()
    print("STEP " + text, flush=True)


def check_cancel():
    if os.path.exists("cancel.request"):
        raise Cancelled()


def lines(name):
    with open(os.path.join(HERE, name), encoding="utf-8-sig") as f:
        return [line for line in f.read().splitlines() if line]


def digest(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8", newline="\n") as f:
        json.dump(value, f, indent=2, sort_keys=True)
        f.write("\n")


def validate_media(source):
    step("Authenticating the freeware game source")
    if not os.path.isfile(source):
        raise Failure("The game source was not found: " + source)
    if source.lower().endswith(".iso"):
        return
    if source.lower().endswith(".zip"):
        try:
            with zipfile.ZipFile(source) as archive:
                if any(name.lower().endswith(".iso") for name in archive.namelist()):
                    return
        except zipfile.BadZipFile:
            raise Failure("The ZIP file could not be read: " + source)
        raise Failure("The ZIP file holds no ISO image: " + source)
    raise Failure("Select the game's ISO image, or a ZIP that holds it.")


def validate_location(dest, operation):
    if operation == "install":
        if not os.path.isdir(os.path.dirname(dest)):
            raise Failure("The parent folder no longer exists.")
        if os.path.exists(dest) and (not os.path.isdir(dest) or os.listdir(dest)):
            raise Failure("Choose a new or empty folder for the installation.")
    elif operation == "repair":
        if not os.path.isfile(os.path.join(dest, "Data", "install.json")):
            raise Failure("No verified installation record was found. Any incomplete setup files were left in place.")
    else:
        raise Failure("Unrecognised location check: " + operation)


def validate_archive(path, extension, name):
    if path != "auto" and not (path.lower().endswith(extension) and os.path.isfile(path)):
        raise Failure(name + ": The file does not match the required size, SHA-256 or archive format. Retry or select the exact official archive in Advanced Offline Installation.")


def copy_programs(dest, missing_only):
    """Copies the program files that removal.members lists from the payload; returns the manifest."""
    members = lines("removal.members")
    files = [m for m in members if not m.endswith("/") and m != MANIFEST]
    total = sum(os.path.getsize(os.path.join(PROGRAMS, m)) for m in files) or 1
    done = 0
    for member in members:
        target = os.path.join(dest, "Programs", member)
        if member.endswith("/"):
            os.makedirs(target, exist_ok=True)
        elif member != MANIFEST:
            check_cancel()
            source = os.path.join(PROGRAMS, member)
            if not (missing_only and os.path.isfile(target)):
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(source, target)
            done += os.path.getsize(source)
            print("WORK %d %d" % (done, total), flush=True)
    manifest = {"files": {m: {"sha256": digest(os.path.join(PROGRAMS, m)), "bytes": os.path.getsize(os.path.join(PROGRAMS, m))} for m in files}}
    path = os.path.join(dest, "Programs", MANIFEST)
    if not (missing_only and os.path.isfile(path)):
        write_json(path, manifest)
    return members


def install(dest, args):
    source, rest = args[0], args[1:]
    codec = rest.pop(0) if rest and not rest[0].startswith("--") else "auto"
    options = {}
    while rest:
        name = rest.pop(0)
        if name == "--english-election":
            options[name] = True
        elif name in ("--unicorn-wheel", "--frida-wheel", "--import-data", "--license-consent") and rest:
            options[name] = rest.pop(0)
        else:
            raise Failure("Unrecognised install option: " + name)
    if "--license-consent" not in options:
        raise Failure("The agreement consent is missing.")
    validate_location(dest, "install")
    validate_media(source)
    validate_archive(codec, ".zip", "FFmpeg")
    validate_archive(options.get("--unicorn-wheel", "auto"), ".whl", "Unicorn")
    validate_archive(options.get("--frida-wheel", "auto"), ".whl", "Frida")
    step("Preparing bundled runtimes and program files")
    members = copy_programs(dest, False)
    data = os.path.join(dest, "Data")
    imported = options.get("--import-data")
    if imported:
        step("Copying the existing campaign and saved games")
        if not os.path.isdir(imported):
            raise Failure("The folder to import was not found: " + imported)
        shutil.copytree(imported, data, dirs_exist_ok=True)
    step("Publishing and verifying the installation")
    manifest = digest(os.path.join(dest, "Programs", MANIFEST))
    profile = uuid.uuid4().hex
    write_json(os.path.join(data, "install.json"), {"schema": "es2r.beta.installed.v1", "root": dest, "package": lines("removal.packages")[0], "profile": profile, "manifest": manifest, "programFiles": members})
    write_json(os.path.join(data, "user-data", "profile.json"), {"schema": "es2r.clean.playtest-readiness.r1", "profile": profile, "manifest": manifest})
    os.makedirs(os.path.join(data, "run"), exist_ok=True)
    step("Checking the installed program manifest")


def repair(dest):
    validate_location(dest, "repair")
    step("Verifying installed runtime and resources")
    copy_programs(dest, True)
    step("Checking the installed program manifest")
    with open(os.path.join(dest, "Data", "install.json"), encoding="utf-8") as f:
        if json.load(f).get("manifest") != digest(os.path.join(dest, "Programs", MANIFEST)):
            raise Failure("The installed candidate manifest differs from the installation record.")


def main(argv):
    if len(argv) < 2:
        raise Failure("An operation and a final installation path are required.")
    operation, dest, args = argv[0], argv[1], argv[2:]
    if operation == "validate-media" and len(args) >= 1:
        validate_media(args[0])
    elif operation == "validate-location" and len(args) >= 1:
        validate_location(dest, args[0])
    elif operation == "validate-codecs" and len(args) >= 1:
        validate_archive(args[0], ".zip", "FFmpeg")
    elif operation == "validate-unicorn" and len(args) >= 1:
        validate_archive(args[0], ".whl", "Unicorn")
    elif operation == "install" and len(args) >= 1:
        install(dest, args)
    elif operation == "repair":
        repair(dest)
    else:
        raise Failure("Unrecognised setup operation.")


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except Cancelled:
        sys.exit(3)
    except Failure as error:
        print(str(error), file=sys.stderr, flush=True)
        sys.exit(2)
