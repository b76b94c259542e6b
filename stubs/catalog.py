"""Stand-in for the backend's catalog, file downloads and activation, computed from data_dir/catalog:

  maps/<key>/map.json     a map's description: {"DisplayName", "Tag", "Source"}
  maps/<key>/<watch>.img  the map's file for one watch key (a watch's model)
  apps/<watch>.app        the app package for one watch model: {"a": name, "Version"}

GET  /Catalog        {"Maps": [{DisplayName, Key, Tag, Source, File, Entries: {watch: {Length, Path}}}],
                      "Apps": {watch: {a, Version, Path, Length}}}; Path is an address on this backend
GET  /Files/<path>   a file below data_dir/catalog
POST /Activate       always refused (403, {"Reason": ...}): no code activates the licence here
"""
import json
import os


def _file(root, rel):
    return {"Length": os.path.getsize(os.path.join(root, rel)), "Path": "Files/" + rel.replace(os.sep, "/")}


def _catalog(root):
    maps = []
    for key in sorted(os.listdir(os.path.join(root, "maps"))):
        folder = os.path.join(root, "maps", key)
        with open(os.path.join(folder, "map.json")) as f:
            entry = json.load(f)
        files = sorted(n for n in os.listdir(folder) if n != "map.json")
        entry.update(Key=key, File=key + os.path.splitext(files[0])[1] if files else key,
                     Entries={os.path.splitext(n)[0]: _file(root, os.path.join("maps", key, n)) for n in files})
        maps.append(entry)
    apps = {}
    for name in sorted(os.listdir(os.path.join(root, "apps"))):
        with open(os.path.join(root, "apps", name)) as f:
            release = json.load(f)
        release.update(_file(root, os.path.join("apps", name)))
        apps[os.path.splitext(name)[0]] = release
    return {"Maps": maps, "Apps": apps}


def handle(data_dir, method, path, query, body):
    root = os.path.abspath(os.path.join(data_dir, "catalog"))
    if method == "GET" and path == "/Catalog":
        return 200, "application/json", json.dumps(_catalog(root)).encode()
    if method == "GET" and path.startswith("/Files/"):
        full = os.path.normpath(os.path.join(root, path[len("/Files/"):]))
        if not full.startswith(root + os.sep) or not os.path.isfile(full):
            return 404, "application/json", json.dumps({"error": "no such file"}).encode()
        with open(full, "rb") as f:
            return 200, "application/octet-stream", f.read()
    if method == "POST" and path == "/Activate":
        reason = "activation refused: this stand-in accepts no activation code"
        return 403, "application/json", json.dumps({"Reason": reason}).encode()
    return None
