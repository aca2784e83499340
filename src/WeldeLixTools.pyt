# -*- coding: utf-8 -*-
"""WeldeLix Tools: the Python toolbox that the add-in's tool buttons open (ArcMap 10.8, arcpy).

Each tool's label and category match GpToolHelper.GetCaption and GetGroupName in the add-in.
"""
from __future__ import division

import bisect
import math
import numbers
import os

import arcpy
from arcpy import sa

WATERSHED = "Watershed Analysis"
CALCULATOR = "WeldeLix Calculator"


class Toolbox(object):
    def __init__(self):
        self.label = "WeldeLix Tools"
        self.alias = "weldelix"
        self.tools = [StreamNetwork, WatershedDelineation, MorphometricAnalysis, HypsometricCurve,
                      AzimuthDistanceToLine, CalculateAngles, TreePlantingPattern,
                      PolygonToOrderedPoints, LinesToOrderedPoints, LandUseChangeDetection]


# -- Helpers shared by the tools ---------------------------------------------------------------

def param(label, name, datatype, direction="Input", value=None, values=None, geometry=None):
    """A required parameter; values makes a value list, geometry a feature type filter."""
    p = arcpy.Parameter(displayName=label, name=name, datatype=datatype,
                        parameterType="Required", direction=direction)
    if value is not None:
        p.value = value
    if values:
        p.filter.type = "ValueList"
        p.filter.list = values
    if geometry:
        p.filter.list = geometry
    return p


def write_rows(out_path, fields, rows, shape_type=None, spatial_reference=None):
    """Creates a table, or a feature class of shape_type, with fields [(name, type)], and inserts
    the rows; a feature class's rows start with their shape ((x, y) for points)."""
    folder, name = os.path.split(out_path)
    if shape_type:
        arcpy.CreateFeatureclass_management(folder, name, shape_type, spatial_reference=spatial_reference)
    else:
        arcpy.CreateTable_management(folder, name)
    for field_name, field_type in fields:
        arcpy.AddField_management(out_path, field_name, field_type)
    names = [f[0] for f in fields]
    if shape_type:
        names.insert(0, "SHAPE@XY" if shape_type == "POINT" else "SHAPE@")
    with arcpy.da.InsertCursor(out_path, names) as cursor:
        for row in rows:
            cursor.insertRow(row)


def flow_rasters(dem):
    """Fills the DEM's sinks, then returns its flow direction and flow accumulation."""
    direction = sa.FlowDirection(sa.Fill(dem))
    return direction, sa.FlowAccumulation(direction)


def rings(shape, closed):
    """Each part's vertices as [(x, y)], a polygon's parts split at the null point between rings
    and its closing vertex, which repeats the first, left out."""
    for part in shape:
        ring = []
        for point in list(part) + [None]:
            if point is not None:
                ring.append((point.X, point.Y))
                continue
            if closed and len(ring) > 1 and ring[0] == ring[-1]:
                ring.pop()
            if ring:
                yield ring
            ring = []


def features(in_fc):
    """(object id, shape) of each feature."""
    with arcpy.da.SearchCursor(in_fc, ["OID@", "SHAPE@"]) as cursor:
        for row in cursor:
            yield row


def azimuth_endpoint(x, y, azimuth, distance):
    """The point at distance from (x, y) along azimuth, in degrees clockwise from north."""
    angle = math.radians(azimuth)
    return x + distance * math.sin(angle), y + distance * math.cos(angle)


def vertex_angles(points, closed):
    """(x, y, angle) at each vertex, in degrees between its two segments: a ring's interior angle
    at every vertex, a line's angle (0 to 180) at each vertex but its two ends."""
    n = len(points)
    ccw = sum(points[i - 1][0] * points[i][1] - points[i][0] * points[i - 1][1] for i in range(n)) > 0
    result = []
    for i in (range(n) if closed else range(1, n - 1)):
        (ax, ay), (bx, by), (cx, cy) = points[i - 1], points[i], points[(i + 1) % n]
        turn = math.degrees(math.atan2(ay - by, ax - bx) - math.atan2(cy - by, cx - bx)) % 360
        if closed:
            angle = turn if ccw else 360 - turn
        else:
            angle = min(turn, 360 - turn)
        result.append((bx, by, angle))
    return result


def planting_grid(xmin, ymin, xmax, ymax, spacing, pattern):
    """Planting points over the extent: a square grid, or a triangular one whose rows are
    spacing * sqrt(3) / 2 apart, every other row shifted by half a spacing, so that each tree
    stands spacing from its neighbours."""
    triangular = pattern.lower() == "triangular"
    row_step = spacing * math.sqrt(3) / 2 if triangular else spacing
    points = []
    row = 0
    while ymin + row * row_step <= ymax:
        y = ymin + row * row_step
        x0 = xmin + (spacing / 2 if triangular and row % 2 else 0)
        col = 0
        while x0 + col * spacing <= xmax:
            points.append((x0 + col * spacing, y))
            col += 1
        row += 1
    return points


def basin_length(points):
    """The longest distance between two of the points (the basin's hull vertices)."""
    return max(math.hypot(x2 - x1, y2 - y1) for i, (x1, y1) in enumerate(points) for x2, y2 in points[i + 1:])


def morphometry(area, perimeter, length, stream_length, relief):
    """[area, perimeter, basin length, stream length, drainage density, form factor,
    circularity ratio, elongation ratio, relief] of a basin."""
    return [area, perimeter, length, stream_length,
            stream_length / area,
            area / length ** 2,
            4 * math.pi * area / perimeter ** 2,
            2 * math.sqrt(area / math.pi) / length,
            relief]


def hypsometry(values, steps=10):
    """The hypsometric curve [(relative height, relative area above it)] at steps + 1 heights from
    0 to 1, and the hypsometric integral (mean - min) / (max - min) of the elevations."""
    values = sorted(values)
    low, high, n = values[0], values[-1], len(values)
    if high == low:
        raise ValueError("The DEM has no relief inside the basin.")
    curve = []
    for k in range(steps + 1):
        height = k / steps
        above = n - bisect.bisect_left(values, low + height * (high - low))
        curve.append((height, above / n))
    return curve, (sum(values) / n - low) / (high - low)


# -- Tools --------------------------------------------------------------------------------------

class _Tool(object):
    label = ""
    category = ""
    spatial = False  # needs the Spatial Analyst extension

    def __init__(self):
        self.description = self.__doc__
        self.canRunInBackground = False

    def isLicensed(self):
        return not self.spatial or arcpy.CheckExtension("Spatial") == "Available"

    def updateParameters(self, parameters):
        return

    def updateMessages(self, parameters):
        return

    def execute(self, parameters, messages):
        if self.spatial:
            arcpy.CheckOutExtension("Spatial")
        # Numbers and spatial references as themselves; paths, layers and choices as text.
        self.run(*[p.value if isinstance(p.value, (numbers.Number, arcpy.SpatialReference)) else p.valueAsText
                   for p in parameters])


class StreamNetwork(_Tool):
    """Stream polylines, with their Strahler order in grid_code, from a DEM: cells whose flow
    accumulation reaches the threshold are streams."""
    label = "Stream Network"
    category = WATERSHED
    spatial = True

    def getParameterInfo(self):
        return [param("DEM", "in_dem", "GPRasterLayer"),
                param("Flow accumulation threshold (cells)", "threshold", "GPLong", value=1000),
                param("Output streams", "out_streams", "DEFeatureClass", "Output")]

    def run(self, dem, threshold, out_streams):
        direction, accumulation = flow_rasters(dem)
        streams = sa.Con(accumulation >= threshold, 1)
        order = sa.StreamOrder(streams, direction, "STRAHLER")
        sa.StreamToFeature(order, direction, out_streams, "NO_SIMPLIFY")


class WatershedDelineation(_Tool):
    """Watershed polygons of the pour points, each snapped to the highest flow accumulation within
    the snap distance."""
    label = "Watershed Delineation"
    category = WATERSHED
    spatial = True

    def getParameterInfo(self):
        return [param("DEM", "in_dem", "GPRasterLayer"),
                param("Pour points", "in_pour_points", "GPFeatureLayer", geometry=["Point"]),
                param("Snap distance (map units)", "snap_distance", "GPDouble", value=0),
                param("Output watersheds", "out_watersheds", "DEFeatureClass", "Output")]

    def run(self, dem, pour_points, snap_distance, out_watersheds):
        direction, accumulation = flow_rasters(dem)
        snapped = sa.SnapPourPoint(pour_points, accumulation, snap_distance)
        arcpy.RasterToPolygon_conversion(sa.Watershed(direction, snapped), out_watersheds, "NO_SIMPLIFY", "VALUE")


class MorphometricAnalysis(_Tool):
    """A table of each basin's area, perimeter, basin length, stream length, drainage density,
    form factor, circularity ratio, elongation ratio and relief, in the data's units."""
    label = "Morphometric Analysis"
    category = WATERSHED
    spatial = True

    def getParameterInfo(self):
        return [param("Basins", "in_basins", "GPFeatureLayer", geometry=["Polygon"]),
                param("Streams", "in_streams", "GPFeatureLayer", geometry=["Polyline"]),
                param("DEM", "in_dem", "GPRasterLayer"),
                param("Output table", "out_table", "DETable", "Output")]

    def run(self, basins, streams, dem, out_table):
        lines = [shape for _, shape in features(streams)]
        rows = []
        for oid, basin in features(basins):
            hull = [xy for ring in rings(basin.convexHull(), True) for xy in ring]
            stream_length = sum(basin.intersect(line, 2).length for line in lines if not basin.disjoint(line))
            cells = sa.ExtractByMask(dem, basin)
            rows.append([oid] + morphometry(basin.area, basin.length, basin_length(hull), stream_length,
                                            cells.maximum - cells.minimum))
        fields = ["BASIN_ID", "AREA", "PERIMETER", "BASIN_LEN", "STREAM_LEN", "DRAIN_DENS",
                  "FORM_FACT", "CIRC_RATIO", "ELONG_RAT", "RELIEF"]
        write_rows(out_table, [(f, "LONG" if f == "BASIN_ID" else "DOUBLE") for f in fields], rows)


class HypsometricCurve(_Tool):
    """The hypsometric curve of a basin, relative height against the relative area above it, and
    its hypsometric integral in the messages."""
    label = "HypsoBasin"
    category = WATERSHED
    spatial = True

    def getParameterInfo(self):
        return [param("DEM", "in_dem", "GPRasterLayer"),
                param("Basin", "in_basin", "GPFeatureLayer", geometry=["Polygon"]),
                param("Output table", "out_table", "DETable", "Output")]

    def run(self, dem, basin, out_table):
        cells = sa.ExtractByMask(dem, basin)
        outside = cells.minimum - 1
        values = [v for v in arcpy.RasterToNumPyArray(cells, nodata_to_value=outside).ravel().tolist() if v > outside]
        curve, integral = hypsometry(values)
        write_rows(out_table, [("REL_HEIGHT", "DOUBLE"), ("REL_AREA", "DOUBLE")], curve)
        arcpy.AddMessage("Hypsometric integral: {0:.4f}".format(integral))


class AzimuthDistanceToLine(_Tool):
    """A line from a start point along an azimuth (degrees clockwise from north) for a distance."""
    label = "Azimuth & Distance"
    category = CALCULATOR

    def getParameterInfo(self):
        return [param("Start X", "start_x", "GPDouble"),
                param("Start Y", "start_y", "GPDouble"),
                param("Azimuth (degrees from north)", "azimuth", "GPDouble"),
                param("Distance", "distance", "GPDouble"),
                param("Spatial reference", "spatial_reference", "GPSpatialReference"),
                param("Output line", "out_line", "DEFeatureClass", "Output")]

    def run(self, x, y, azimuth, distance, spatial_reference, out_line):
        end = azimuth_endpoint(x, y, azimuth, distance)
        line = arcpy.Polyline(arcpy.Array([arcpy.Point(x, y), arcpy.Point(*end)]), spatial_reference)
        write_rows(out_line, [("AZIMUTH", "DOUBLE"), ("DISTANCE", "DOUBLE")], [(line, azimuth, distance)],
                   "POLYLINE", spatial_reference)


class CalculateAngles(_Tool):
    """A point at each vertex of the lines or polygons with the angle between its two segments
    (a polygon's interior angle)."""
    label = "Calculate Angles"
    category = CALCULATOR

    def getParameterInfo(self):
        return [param("Input features", "in_features", "GPFeatureLayer", geometry=["Polyline", "Polygon"]),
                param("Output points", "out_points", "DEFeatureClass", "Output")]

    def run(self, in_features, out_points):
        desc = arcpy.Describe(in_features)
        closed = desc.shapeType == "Polygon"
        rows = [((x, y), oid, angle) for oid, shape in features(in_features)
                for ring in rings(shape, closed) for x, y, angle in vertex_angles(ring, closed)]
        write_rows(out_points, [("FEAT_ID", "LONG"), ("ANGLE", "DOUBLE")], rows, "POINT", desc.spatialReference)


class TreePlantingPattern(_Tool):
    """Planting points inside the polygons, on a square or triangular grid of the given spacing."""
    label = "Tree Planting Pattern"
    category = CALCULATOR

    def getParameterInfo(self):
        return [param("Planting area", "in_polygons", "GPFeatureLayer", geometry=["Polygon"]),
                param("Spacing", "spacing", "GPDouble"),
                param("Pattern", "pattern", "GPString", value="Square", values=["Square", "Triangular"]),
                param("Output points", "out_points", "DEFeatureClass", "Output")]

    def run(self, in_polygons, spacing, pattern, out_points):
        sr = arcpy.Describe(in_polygons).spatialReference
        rows = []
        for oid, polygon in features(in_polygons):
            e = polygon.extent
            rows += [((x, y), oid) for x, y in planting_grid(e.XMin, e.YMin, e.XMax, e.YMax, spacing, pattern)
                     if polygon.contains(arcpy.PointGeometry(arcpy.Point(x, y), sr))]
        write_rows(out_points, [("FEAT_ID", "LONG")], rows, "POINT", sr)
        arcpy.AddMessage("{0} planting points.".format(len(rows)))


class _VerticesToPoints(_Tool):
    category = CALCULATOR
    geometry = ""

    def getParameterInfo(self):
        return [param("Input features", "in_features", "GPFeatureLayer", geometry=[self.geometry]),
                param("Output points", "out_points", "DEFeatureClass", "Output")]

    def run(self, in_features, out_points):
        rows = []
        for oid, shape in features(in_features):
            vertices = [xy for ring in rings(shape, self.geometry == "Polygon") for xy in ring]
            rows += [(xy, oid, order) for order, xy in enumerate(vertices, 1)]
        write_rows(out_points, [("FEAT_ID", "LONG"), ("VERTEX_NO", "LONG")], rows, "POINT",
                   arcpy.Describe(in_features).spatialReference)


class PolygonToOrderedPoints(_VerticesToPoints):
    """A point at each polygon vertex with its feature's id and its order along the boundary."""
    label = "Polygon to Ordered Points"
    geometry = "Polygon"


class LinesToOrderedPoints(_VerticesToPoints):
    """A point at each line vertex with its feature's id and its order along the line."""
    label = "Lines to Ordered Points"
    geometry = "Polyline"


class LandUseChangeDetection(_Tool):
    """The change raster of two land-use rasters (each cell's combination of before and after
    classes) and a table of from-class, to-class and area."""
    label = "Land Use Change"
    category = CALCULATOR
    spatial = True

    def getParameterInfo(self):
        return [param("Land use before", "in_before", "GPRasterLayer"),
                param("Land use after", "in_after", "GPRasterLayer"),
                param("Output change raster", "out_raster", "DERasterDataset", "Output"),
                param("Output change table", "out_table", "DETable", "Output")]

    def run(self, before, after, out_raster, out_table):
        sa.Combine([before, after]).save(out_raster)
        desc = arcpy.Describe(out_raster)
        cell_area = desc.meanCellWidth * desc.meanCellHeight
        # Combine's attribute table ends with one field per input, in the inputs' order.
        classes = [f.name for f in arcpy.ListFields(out_raster)][-2:]
        with arcpy.da.SearchCursor(out_raster, ["COUNT"] + classes) as cursor:
            rows = [(old, new, count * cell_area) for count, old, new in cursor]
        write_rows(out_table, [("FROM_CLASS", "LONG"), ("TO_CLASS", "LONG"), ("AREA", "DOUBLE")], rows)
