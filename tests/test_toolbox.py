"""Rules of the tools in src/WeldeLixTools.pyt, loaded with an empty arcpy module (no ArcGIS here)."""
import importlib.machinery
import importlib.util
import math
import os
import sys
import types
import unittest
from collections import namedtuple

PYT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "WeldeLixTools.pyt")
arcpy = types.ModuleType("arcpy")
arcpy.sa = types.ModuleType("arcpy.sa")
sys.modules.setdefault("arcpy", arcpy)
_loader = importlib.machinery.SourceFileLoader("weldelix_toolbox", PYT)
tb = importlib.util.module_from_spec(importlib.util.spec_from_loader("weldelix_toolbox", _loader))
_loader.exec_module(tb)
Point = namedtuple("Point", "X Y")


class ToolboxTests(unittest.TestCase):
    def assertClose(self, actual, expected):
        self.assertEqual(len(actual), len(expected))
        for a, e in zip(actual, expected):
            if isinstance(e, (tuple, list)):
                self.assertClose(a, e)
            else:
                self.assertAlmostEqual(a, e, places=9)

    def test_tools_carry_the_captions_and_groups_of_the_add_in(self):
        tools = {t.__name__: (t.label, t.category) for t in tb.Toolbox().tools}
        self.assertEqual(tools, {
            "StreamNetwork": ("Stream Network", "Watershed Analysis"),
            "WatershedDelineation": ("Watershed Delineation", "Watershed Analysis"),
            "MorphometricAnalysis": ("Morphometric Analysis", "Watershed Analysis"),
            "HypsometricCurve": ("HypsoBasin", "Watershed Analysis"),
            "AzimuthDistanceToLine": ("Azimuth & Distance", "WeldeLix Calculator"),
            "CalculateAngles": ("Calculate Angles", "WeldeLix Calculator"),
            "TreePlantingPattern": ("Tree Planting Pattern", "WeldeLix Calculator"),
            "PolygonToOrderedPoints": ("Polygon to Ordered Points", "WeldeLix Calculator"),
            "LinesToOrderedPoints": ("Lines to Ordered Points", "WeldeLix Calculator"),
            "LandUseChangeDetection": ("Land Use Change", "WeldeLix Calculator"),
        })

    def test_rings_split_parts_and_drop_a_polygons_closing_vertex(self):
        shape = [[Point(0, 0), Point(4, 0), Point(4, 4), Point(0, 0), None, Point(1, 1), Point(2, 1), Point(1, 1)],
                 [Point(9, 9), Point(8, 8)]]
        self.assertEqual(list(tb.rings(shape, True)), [[(0, 0), (4, 0), (4, 4)], [(1, 1), (2, 1)], [(9, 9), (8, 8)]])
        loop = [[Point(0, 0), Point(1, 0), Point(0, 0)]]
        self.assertEqual(list(tb.rings(loop, False)), [[(0, 0), (1, 0), (0, 0)]])

    def test_azimuth_runs_clockwise_from_north(self):
        self.assertClose(tb.azimuth_endpoint(10, 20, 0, 5), (10, 25))
        self.assertClose(tb.azimuth_endpoint(10, 20, 90, 5), (15, 20))
        self.assertClose(tb.azimuth_endpoint(0, 0, 225, math.sqrt(2)), (-1, -1))

    def test_vertex_angles_of_rings_and_lines(self):
        square = [(0, 0), (0, 2), (2, 2), (2, 0)]
        for ring in (square, square[::-1]):
            self.assertClose([a for _, _, a in tb.vertex_angles(ring, True)], [90] * 4)
        # An L shape has one reflex corner, whichever way the ring runs.
        ell = [(0, 0), (2, 0), (2, 1), (1, 1), (1, 2), (0, 2)]
        for ring in (ell, ell[::-1]):
            self.assertClose(sorted(a for _, _, a in tb.vertex_angles(ring, True)), [90] * 5 + [270])
        self.assertClose(tb.vertex_angles([(0, 0), (1, 0), (1, 1), (1, 3)], False), [(1, 0, 90), (1, 1, 180)])

    def test_planting_grids(self):
        self.assertEqual(sorted(tb.planting_grid(0, 0, 10, 10, 5, "Square")),
                         [(x, y) for x in (0, 5, 10) for y in (0, 5, 10)])
        tri = tb.planting_grid(0, 0, 10, 10, 2, "Triangular")
        self.assertTrue(all(0 <= x <= 10 and 0 <= y <= 10 for x, y in tri))
        # A tree of the shifted second row stands one spacing from each of its neighbours.
        distances = sorted(math.hypot(x - 3, y - math.sqrt(3)) for x, y in tri)
        self.assertClose(distances[:7], [0] + [2] * 6)

    def test_morphometry_of_a_circular_basin(self):
        r = 2.0
        length = tb.basin_length([(-r, 0), (0, r), (r, 0)])
        area, perimeter, _, stream, density, form, circularity, elongation, relief = tb.morphometry(
            math.pi * r * r, 2 * math.pi * r, length, 10.0, 35)
        self.assertClose([length, density, form, circularity, elongation, relief],
                         [2 * r, 10 / area, math.pi / 4, 1, 1, 35])

    def test_hypsometry(self):
        curve, integral = tb.hypsometry([100, 200, 300, 400, 500], steps=4)
        self.assertClose(curve, [(0, 1), (0.25, 0.8), (0.5, 0.6), (0.75, 0.4), (1, 0.2)])
        self.assertAlmostEqual(integral, 0.5)
        self.assertAlmostEqual(tb.hypsometry([0, 0, 0, 10])[1], 0.25)
        with self.assertRaises(ValueError):
            tb.hypsometry([7, 7, 7])


if __name__ == "__main__":
    unittest.main()
