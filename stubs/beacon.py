"""Stand-in for the backend's beacon reports, held in memory only.

POST /beacon/<id> takes one fix as JSON, in the shape it is served back as the last fix:
  {"gX": lat, "gx": lon, "gY": height in m, "gv": unix time (default now), "gu": SOS flag (default false)}
GET /beacon/<id> answers the aggregate the Beacon page reads (an unknown id gets {}):
  ah id, gU now, gH active (a fix within GAP), gu SOS (the last fix's flag), HB start of that SOS run,
  gr the current session's track [[lat, lon, time, height], ...],
  gV the last fix {gX, gx, gY, gZ number of fixes held, gv time},
  HD sessions, newest first: {ah number, Gg start, GH end (once over), gV last fix time,
  HF fixes, He distance in m, gu had SOS}; a session ends after a gap of more than GAP seconds.
The names are those the program reads through Localization.Strings, whose stand-in returns each name.
"""
import json
import math
import time

GAP = 1800
FIXES = {}


def distance(a, b):
    """Metres between two fixes on a sphere (haversine)."""
    p1, p2 = math.radians(a["gX"]), math.radians(b["gX"])
    h = math.sin((p2 - p1) / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(math.radians(b["gx"] - a["gx"]) / 2) ** 2
    return 2 * 6371000 * math.asin(math.sqrt(h))


def aggregate(beacon_id, now):
    fixes = sorted(FIXES.get(beacon_id, []), key=lambda f: f["gv"])
    if not fixes:
        return {}
    runs = [[fixes[0]]]
    for before, fix in zip(fixes, fixes[1:]):
        if fix["gv"] - before["gv"] > GAP:
            runs.append([])
        runs[-1].append(fix)
    last = fixes[-1]
    active = now - last["gv"] <= GAP
    sos_since = 0
    for fix in reversed(fixes):
        if not fix["gu"]:
            break
        sos_since = fix["gv"]
    sessions = []
    for number, run in enumerate(runs, 1):
        session = {"ah": number, "Gg": run[0]["gv"], "gV": run[-1]["gv"], "HF": len(run),
                   "He": round(sum(distance(a, b) for a, b in zip(run, run[1:]))), "gu": any(f["gu"] for f in run)}
        if run is not runs[-1] or not active:
            session["GH"] = run[-1]["gv"]
        sessions.insert(0, session)
    return {
        "ah": beacon_id, "gU": now, "gH": active, "gu": last["gu"], "HB": sos_since,
        "gr": [[f["gX"], f["gx"], f["gv"], f["gY"]] for f in runs[-1]],
        "gV": {"gX": last["gX"], "gx": last["gx"], "gY": last["gY"], "gZ": len(fixes), "gv": last["gv"]},
        "HD": sessions,
    }


def handle(data_dir, method, path, query, body):
    if not path.startswith("/beacon/") or len(path) <= len("/beacon/"):
        return None
    beacon_id = path[len("/beacon/"):]
    now = int(time.time())
    if method == "POST":
        try:
            fix = json.loads(body)
            fix = {"gX": float(fix["gX"]), "gx": float(fix["gx"]), "gY": float(fix.get("gY", 0)),
                   "gv": int(fix.get("gv", now)), "gu": bool(fix.get("gu", False))}
        except (ValueError, KeyError, TypeError):
            return 400, "application/json", json.dumps({"error": "a fix needs gX and gx"}).encode()
        FIXES.setdefault(beacon_id, []).append(fix)
    return 200, "application/json", json.dumps(aggregate(beacon_id, now)).encode()
