#!/usr/bin/env python3
"""Writes sakura_models.bin, the placeholder model data that SakuraData.Load reads (format SAK2).

Each of the five trees has variants 0..4, the same shape at slightly different sizes: a bark part
(a tapered three-sided trunk, a pyramid at lod 1) and a blossom part (an octahedron around the
crown, a pyramid at lod 1); the bonsai also has a pot (a box) and soil (a square) at lod 0.
Run it from this folder: python3 make_sakura_models.py
"""
import math, struct

# id: trunk radius, trunk height, height, crown radius, crown centre y, hover radius, petal y
TREES = {
    "piece_sakura_large":   (0.32, 3.0, 6.5, 2.8, 4.6, 2.4, 4.0),
    "piece_sakura_young":   (0.14, 1.8, 3.6, 1.3, 2.7, 1.1, 2.3),
    "piece_sakura_weeping": (0.24, 2.4, 5.0, 2.2, 3.6, 1.9, 3.2),
    "piece_sakura_bonsai":  (0.05, 0.25, 0.75, 0.32, 0.45, 0.3, 0.4),
    "piece_sakura_bush":    (0.10, 0.5, 1.6, 0.9, 0.9, 0.8, 0.9),
}
SIZES = (1.0, 0.93, 1.07, 0.96, 1.04)


def ring(r, y, n=3):
    return [(r * math.cos(2 * math.pi * i / n), y, r * math.sin(2 * math.pi * i / n)) for i in range(n)]


def part(kind, lod, verts, tris, centre):
    out = struct.pack("<BBii", kind, lod, len(verts), len(tris))
    for (x, y, z) in verts:
        d = math.sqrt((x - centre[0]) ** 2 + (y - centre[1]) ** 2 + (z - centre[2]) ** 2) or 1.0
        n = ((x - centre[0]) / d, (y - centre[1]) / d, (z - centre[2]) / d)
        out += struct.pack("<8f", x, y, z, *n, 0.5 + x / 4, y / 4)
    for t in tris:
        out += struct.pack("<3H", *t)
    return out


def pyramid(base, apex):
    return base + [apex], [(0, 1, 3), (1, 2, 3), (2, 0, 3)]


def model(id, variant, dims):
    s = SIZES[variant]
    tr, th, h, cr, cy, hr, py = (d * s for d in dims)
    parts = []
    trunk = ring(tr, 0) + ring(tr * 0.6, th)
    parts.append(part(0, 0, trunk, [(0, 1, 4), (0, 4, 3), (1, 2, 5), (1, 5, 4), (2, 0, 3), (2, 3, 5)], (0, th / 2, 0)))
    parts.append(part(0, 1, *pyramid(ring(tr, 0), (0, th, 0)), (0, th / 2, 0)))
    crown = ring(cr, cy, 4) + [(0, cy + cr * 0.6, 0), (0, cy - cr * 0.6, 0)]
    faces = [(i, (i + 1) % 4, 4) for i in range(4)] + [((i + 1) % 4, i, 5) for i in range(4)]
    parts.append(part(1, 0, crown, faces, (0, cy, 0)))
    parts.append(part(1, 1, *pyramid(ring(cr, cy - cr * 0.4), (0, cy + cr * 0.6, 0)), (0, cy, 0)))
    if id == "piece_sakura_bonsai":
        box = [(x, y, z) for x in (-0.41, 0.41) for y in (0.0, 0.34) for z in (-0.29, 0.29)]
        quads = [(0, 1, 3, 2), (4, 6, 7, 5), (0, 4, 5, 1), (2, 3, 7, 6), (0, 2, 6, 4), (1, 5, 7, 3)]
        parts.append(part(2, 0, box, [t for a, b, c, d in quads for t in ((a, b, c), (a, c, d))], (0, 0.17, 0)))
        soil = [(-0.36, 0.32, -0.24), (0.36, 0.32, -0.24), (0.36, 0.32, 0.24), (-0.36, 0.32, 0.24)]
        parts.append(part(3, 0, soil, [(0, 2, 1), (0, 3, 2)], (0, 0, 0)))
    head = struct.pack("<B", len(id)) + id.encode("ascii") + struct.pack("<i8fi", variant, tr, th, h, cr, cy, hr, py, 0.0, len(parts))
    return head + b"".join(parts)


with open("sakura_models.bin", "wb") as f:
    f.write(b"SAK2" + struct.pack("<i", len(TREES) * len(SIZES)))
    for id, dims in TREES.items():
        for v in range(len(SIZES)):
            f.write(model(id, v, dims))
