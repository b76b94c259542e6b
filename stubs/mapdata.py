"""Stand-in for the backend's map data, computed from backend-data/mapdata.json (a few ways,
areas and a coarse height grid around 3.24 N, 101.88 E). Raster tiles are not served.

  GET /ways?bbox=minLat,minLon,maxLat,maxLon  -> [{"id", "kind", "lats", "lons"}] of the ways
      touching the box (kind: 0 minor road, 1 major road, 2 highway, 3 path, 4 track)
  GET /tiles/vector/z/x/y   -> [{"line": bool, "points": [x0, y0, ...]}] in 0..256 tile units:
      each area's outline as a line, and its inside as rows of fill strokes 3 units apart
  GET /tiles/terrain/z/x/y  -> 33x33 heights in metres, every 8 pixels of the tile, row by row
      from the north-west corner; 404 for a tile that misses the height grid
"""
import json
import math
import os
import re

_cache = {}


def _load(data_dir):
    path = os.path.join(data_dir, "mapdata.json")
    if path not in _cache:
        try:
            with open(path) as f:
                _cache[path] = json.load(f)
        except OSError:
            _cache[path] = None
    return _cache[path]


def _answer(value, status=200):
    return status, "application/json", json.dumps(value).encode()


def _world(lat, lon, z):
    """Pixel position of the point in the Web Mercator world at zoom z (256 per tile)."""
    size = 256 * 2 ** z
    s = math.sin(math.radians(lat))
    return (lon + 180) / 360 * size, (0.5 - math.log((1 + s) / (1 - s)) / (4 * math.pi)) * size


def _point(px, py, z):
    size = 256 * 2 ** z
    return math.degrees(math.atan(math.sinh(math.pi * (1 - 2 * py / size)))), px / size * 360 - 180


def _height(grid, lat, lon):
    """Bicubic (Catmull-Rom) in the grid, rows from south to north, so slopes shade smoothly; the
    base height outside it."""
    rows = grid["rows"]
    fy, fx = (lat - grid["lat"]) / grid["step"], (lon - grid["lon"]) / grid["step"]
    j, i = int(math.floor(fy)), int(math.floor(fx))
    if not (0 <= j < len(rows) - 1 and 0 <= i < len(rows[0]) - 1):
        return grid["base"]

    def cubic(p0, p1, p2, p3, t):
        return p1 + 0.5 * t * (p2 - p0 + t * (2 * p0 - 5 * p1 + 4 * p2 - p3 + t * (3 * (p1 - p2) + p3 - p0)))

    def at(r, c):
        return rows[min(max(r, 0), len(rows) - 1)][min(max(c, 0), len(rows[0]) - 1)]

    return cubic(*[cubic(*[at(j + r, i + c) for c in (-1, 0, 1, 2)], fx - i) for r in (-1, 0, 1, 2)], fy - j)


def _ways(data, bbox):
    s, w, n, e = bbox
    found = []
    for index, way in enumerate(data["ways"]):
        lats = [p[0] for p in way["points"]]
        lons = [p[1] for p in way["points"]]
        if min(lats) <= n and max(lats) >= s and min(lons) <= e and max(lons) >= w:
            found.append({"id": index + 1, "kind": way["kind"], "lats": lats, "lons": lons})
    return found


def _vector(data, z, x, y):
    shapes = []
    for area in data["areas"]:
        pts = [(px - x * 256, py - y * 256) for px, py in (_world(lat, lon, z) for lat, lon in area["points"])]
        xs, ys = [p[0] for p in pts], [p[1] for p in pts]
        if max(xs) < 0 or min(xs) > 256 or max(ys) < 0 or min(ys) > 256:
            continue
        shapes.append({"line": True, "points": [c for p in pts + pts[:1] for c in p]})
        row = 1.5
        while row < 256:
            if min(ys) <= row <= max(ys):
                cuts = []
                for (x0, y0), (x1, y1) in zip(pts, pts[1:] + pts[:1]):
                    if (y0 <= row) != (y1 <= row):
                        cuts.append(x0 + (row - y0) * (x1 - x0) / (y1 - y0))
                cuts.sort()
                for a, b in zip(cuts[::2], cuts[1::2]):
                    a, b = max(a, 0), min(b, 256)
                    if a < b:
                        shapes.append({"line": False, "points": [a, row, b, row]})
            row += 3
    return shapes


def _terrain(data, z, x, y):
    grid = data["heights"]
    rows = grid["rows"]
    north = grid["lat"] + grid["step"] * (len(rows) - 1)
    east = grid["lon"] + grid["step"] * (len(rows[0]) - 1)
    top, left = _point(x * 256, y * 256, z)
    bottom, right = _point(x * 256 + 256, y * 256 + 256, z)
    if bottom > north or top < grid["lat"] or left > east or right < grid["lon"]:
        return None
    return [round(_height(grid, *_point(x * 256 + i * 8, y * 256 + j * 8, z)), 1) for j in range(33) for i in range(33)]


def handle(data_dir, method, path, query, body):
    if method != "GET":
        return None
    data = _load(data_dir)
    if data is None:
        return None
    if path == "/ways":
        try:
            bbox = [float(v) for v in query.get("bbox", "").split(",")]
        except ValueError:
            return _answer({"error": "bbox"}, 400)
        return _answer(_ways(data, bbox)) if len(bbox) == 4 else _answer({"error": "bbox"}, 400)
    m = re.fullmatch(r"/tiles/(vector|terrain)/(\d+)/(\d+)/(\d+)", path)
    if not m:
        return None
    z, x, y = int(m.group(2)), int(m.group(3)), int(m.group(4))
    if m.group(1) == "vector":
        return _answer(_vector(data, z, x, y))
    heights = _terrain(data, z, x, y)
    return _answer(heights) if heights is not None else _answer({"error": "no heights here"}, 404)
