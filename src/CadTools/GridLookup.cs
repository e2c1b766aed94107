/*
 * Looks up a height-offset value for a latitude and longitude using one shared grid held in
 * `activeGrid`. `LookupValue` first calls `EnsureDefaultGridLoaded`, which scans a fixed set of
 * folders once and keeps the first file that `TryLoad` accepts. `TryLoad` chooses `ReadBinaryGrid`
 * or `ReadImageGrid` by file extension; each reader returns either a complete `GridData` or null.
 * `InterpolateGrid` then does a bilinear blend of the four samples around the point. When no grid
 * is loaded, the point lies outside it, or the result is rejected, `InterpolateFallback` blends
 * the built-in table instead.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CadTools;

public static class GridLookup
{
	/// <summary>
	/// Holds one loaded grid. The regional reader fills `Samples`, and the global reader fills
	/// `RawSamples`, `Offset` and `Scale`.
	/// </summary>
	private sealed class GridData
	{
		public string SourcePath = Resources.ResourceStrings.C();

		public string FileName = Resources.ResourceStrings.C();

		/// <summary>
		/// Selects the interpolation branch in `InterpolateGrid`: true for the global image layout,
		/// false for the regional binary layout.
		/// </summary>
		public bool IsGlobalGrid;

		/// <summary>
		/// `MinX` and `MaxX` bound the latitude and `MinY` and `MaxY` bound the longitude, as
		/// `InterpolateGrid` compares them.
		/// </summary>
		public double MinX;

		public double MaxX;

		public double MinY;

		public double MaxY;

		/// <summary>
		/// `StepX` is the spacing between rows (latitude) and `StepY` the spacing between columns
		/// (longitude).
		/// </summary>
		public double StepX;

		public double StepY;

		/// <summary>
		/// `XCount` is the number of rows and `YCount` the number of columns; samples are stored
		/// row-major at `row * YCount + column`.
		/// </summary>
		public int XCount;

		public int YCount;

		/// <summary>
		/// Only the global layout uses these: a stored value is `Offset + Scale * raw`.
		/// </summary>
		public double Offset;

		public double Scale;

		/// <summary>
		/// Regional samples, decoded from big-endian 32-bit floats.
		/// </summary>
		public float[]? Samples;

		/// <summary>
		/// Global samples, kept as raw 16-bit unsigned integers and scaled on each read by
		/// `SampleAt`.
		/// </summary>
		public ushort[]? RawSamples;
	}

	/// <summary>
	/// Origin and spacing of `FallbackTable`. Rows advance in latitude and columns in longitude,
	/// each by 0.5.
	/// </summary>
	private const double FallbackMinLatitude = -19.0;

	private const double FallbackMinLongitude = -82.0;

	private const double FallbackStep = 0.5;

	/// <summary>
	/// These counts match the table: 41 rows span -19 to 1 (40 × 0.5 = 20), and 29 columns span -82
	/// to -68 (28 × 0.5 = 14).
	/// </summary>
	private const int FallbackRows = 41;

	private const int FallbackColumns = 29;

	/// <summary>
	/// Indexed as `[row, column]`, with row 0 at latitude -19 and column 0 at longitude -82.
	/// </summary>
	private static readonly double[,] FallbackTable = new double[41, 29]
	{
		{
			4.948, 5.879, 6.82, 7.777, 8.758, 9.774, 10.835, 11.954, 13.14, 14.404,
			15.748, 17.172, 18.663, 20.2, 21.752, 23.287, 24.775, 26.191, 27.499, 28.621,
			29.638, 30.566, 31.447, 32.498, 33.999, 35.906, 38.034, 40.131, 41.999
		},
		{
			5.203, 6.136, 7.076, 8.029, 9.005, 10.015, 11.072, 12.191, 13.387, 14.671,
			16.053, 17.532, 19.096, 20.716, 22.352, 23.956, 25.488, 26.92, 28.23, 29.416,
			30.525, 31.493, 32.21, 32.942, 34.345, 36.456, 38.742, 40.879, 42.686
		},
		{
			5.495, 6.433, 7.373, 8.324, 9.294, 10.298, 11.351, 12.47, 13.673, 14.979,
			16.4, 17.944, 19.597, 21.326, 23.07, 24.762, 26.346, 27.79, 29.101, 30.346,
			31.638, 32.88, 33.591, 34.021, 35.326, 37.56, 39.834, 41.856, 43.483
		},
		{
			5.824, 6.769, 7.714, 8.664, 9.631, 10.628, 11.676, 12.793, 14.004, 15.331,
			16.795, 18.411, 20.176, 22.047, 23.939, 25.752, 27.413, 28.891, 30.203, 31.443,
			32.858, 34.52, 35.544, 36.259, 37.527, 39.387, 41.325, 43.032, 44.339
		},
		{
			6.187, 7.145, 8.098, 9.051, 10.016, 11.009, 12.051, 13.168, 14.388, 15.738,
			17.247, 18.942, 20.839, 22.898, 24.987, 26.96, 28.73, 30.28, 31.644, 32.913,
			34.327, 36.308, 37.745, 38.868, 40.101, 41.495, 42.905, 44.164, 45.058
		},
		{
			6.582, 7.559, 8.525, 9.486, 10.452, 11.442, 12.48, 13.598, 14.83, 16.211,
			17.773, 19.552, 21.598, 23.903, 26.24, 28.393, 30.279, 31.921, 33.408, 34.892,
			36.632, 38.604, 40.028, 41.237, 42.341, 43.24, 44.044, 44.797, 45.272
		},
		{
			7.003, 8.006, 8.992, 9.965, 10.936, 11.924, 12.96, 14.081, 15.332, 16.758,
			18.4, 20.296, 22.503, 25.113, 27.711, 30.016, 31.966, 33.65, 35.211, 36.803,
			38.537, 40.245, 41.578, 42.724, 43.693, 44.029, 44.237, 44.452, 44.522
		},
		{
			7.441, 8.477, 9.491, 10.484, 11.465, 12.452, 13.483, 14.606, 15.882, 17.367,
			19.119, 21.197, 23.676, 26.524, 29.35, 31.727, 33.631, 35.247, 36.745, 38.233,
			39.711, 41.036, 42.066, 42.832, 43.33, 43.411, 43.273, 43.125, 42.945
		},
		{
			7.884, 8.96, 10.012, 11.033, 12.028, 13.015, 14.035, 15.155, 16.452, 18.001,
			19.867, 22.109, 24.791, 27.88, 30.977, 33.326, 35.078, 36.524, 37.842, 39.111,
			40.264, 41.15, 41.688, 41.905, 41.872, 41.641, 41.296, 40.968, 40.694
		},
		{
			8.313, 9.437, 10.535, 11.596, 12.613, 13.598, 14.596, 15.696, 17.006, 18.619,
			20.596, 22.955, 25.712, 28.923, 32.146, 34.536, 36.164, 37.378, 38.44, 39.467,
			40.305, 40.72, 40.684, 40.316, 39.76, 39.147, 38.592, 38.181, 37.924
		},
		{
			8.707, 9.882, 11.035, 12.148, 13.2, 14.181, 15.139, 16.193, 17.501, 19.188,
			21.314, 23.848, 26.704, 29.975, 33.197, 35.508, 36.932, 37.831, 38.546, 39.353,
			39.941, 39.849, 39.194, 38.229, 37.153, 36.158, 35.41, 34.981, 34.824
		},
		{
			9.039, 10.261, 11.471, 12.648, 13.753, 14.737, 15.627, 16.599, 17.885, 19.666,
			22.012, 24.865, 28.084, 31.505, 34.547, 36.487, 37.491, 38.013, 38.336, 38.845,
			39.153, 38.506, 37.292, 35.802, 34.25, 32.885, 31.977, 31.607, 31.618
		},
		{
			9.286, 10.54, 11.792, 13.029, 14.208, 15.219, 16.005, 16.858, 18.114, 20.003,
			22.622, 25.853, 29.389, 32.924, 35.902, 37.296, 37.79, 37.953, 37.961, 37.94,
			37.626, 36.637, 35.088, 33.24, 31.319, 29.611, 28.579, 28.356, 28.562
		},
		{
			9.432, 10.691, 11.95, 13.202, 14.422, 15.495, 16.162, 16.936, 18.201, 20.229,
			23.158, 26.787, 30.417, 33.608, 36.134, 37.318, 37.591, 37.471, 37.146, 36.646,
			35.834, 34.547, 32.813, 30.799, 28.714, 26.83, 25.725, 25.61, 25.908
		},
		{
			9.478, 10.713, 11.934, 13.134, 14.282, 15.275, 16.051, 16.914, 18.283, 20.571,
			23.929, 28.008, 31.499, 33.912, 35.577, 36.597, 36.795, 36.501, 35.916, 35.086,
			33.96, 32.48, 30.672, 28.662, 26.647, 24.917, 23.859, 23.578, 23.787
		},
		{
			9.444, 10.636, 11.793, 12.913, 13.984, 14.988, 15.957, 17.061, 18.615, 21.301,
			25.458, 29.833, 32.954, 34.526, 35.309, 35.685, 35.606, 35.139, 34.376, 33.357,
			32.074, 30.52, 28.741, 26.848, 25.019, 23.491, 22.489, 22.082, 22.144
		},
		{
			9.361, 10.511, 11.605, 12.656, 13.705, 14.824, 16.119, 17.703, 19.703, 22.709,
			27.267, 31.736, 34.189, 34.639, 34.627, 34.466, 34.1, 33.485, 32.625, 31.532,
			30.212, 28.687, 27.012, 25.289, 23.666, 22.315, 21.38, 20.91, 20.852
		},
		{
			9.258, 10.384, 11.431, 12.429, 13.479, 14.753, 16.466, 18.789, 21.707, 25.07,
			28.574, 31.709, 33.185, 33.219, 33.043, 32.739, 32.274, 31.613, 30.744, 29.669,
			28.403, 26.976, 25.45, 23.914, 22.488, 21.294, 20.431, 19.941, 19.801
		},
		{
			9.149, 10.283, 11.31, 12.257, 13.278, 14.634, 16.665, 19.696, 23.583, 27.131,
			28.968, 29.409, 29.842, 30.582, 30.775, 30.617, 30.218, 29.614, 28.812, 27.824,
			26.668, 25.383, 24.027, 22.679, 21.432, 20.38, 19.594, 19.109, 18.919
		},
		{
			9.021, 10.202, 11.253, 12.147, 13.102, 14.421, 16.472, 19.803, 24.39, 28.299,
			28.924, 28.26, 27.952, 28.303, 28.506, 28.424, 28.113, 27.607, 26.915, 26.051,
			25.036, 23.91, 22.729, 21.559, 20.475, 19.551, 18.841, 18.376, 18.159
		},
		{
			8.832, 10.067, 11.197, 12.07, 13.021, 14.332, 16.3, 19.459, 23.912, 27.221,
			28.11, 27.585, 26.972, 26.716, 26.588, 26.407, 26.127, 25.711, 25.135, 24.403,
			23.536, 22.569, 21.552, 20.544, 19.607, 18.796, 18.159, 17.722, 17.493
		},
		{
			8.559, 9.799, 10.947, 11.984, 13.122, 14.624, 16.822, 20.038, 23.619, 26.171,
			27.031, 26.687, 25.988, 25.406, 24.984, 24.649, 24.369, 24.016, 23.538, 22.925,
			22.192, 21.37, 20.5, 19.635, 18.823, 18.112, 17.54, 17.133, 16.901
		},
		{
			8.242, 9.493, 10.714, 11.965, 13.428, 15.327, 17.883, 21.142, 23.998, 25.72,
			26.152, 25.677, 24.884, 24.161, 23.608, 23.201, 22.892, 22.568, 22.16, 21.643,
			21.023, 20.323, 19.578, 18.831, 18.124, 17.496, 16.981, 16.601, 16.371
		},
		{
			7.941, 9.236, 10.561, 12.012, 13.798, 16.189, 19.285, 22.557, 24.741, 25.645,
			25.452, 24.617, 23.683, 22.932, 22.384, 21.986, 21.674, 21.369, 21.008, 20.564,
			20.032, 19.43, 18.785, 18.132, 17.508, 16.946, 16.477, 16.121, 15.892
		},
		{
			7.686, 9.051, 10.48, 12.065, 14.007, 16.651, 19.931, 23.237, 25.149, 25.546,
			24.751, 23.468, 22.424, 21.755, 21.293, 20.951, 20.67, 20.393, 20.072, 19.681,
			19.214, 18.683, 18.113, 17.531, 16.97, 16.459, 16.024, 15.685, 15.457
		},
		{
			7.482, 8.937, 10.463, 12.134, 14.121, 16.683, 19.649, 22.628, 24.896, 25.143,
			23.939, 22.321, 21.3, 20.754, 20.377, 20.097, 19.859, 19.616, 19.329, 18.976,
			18.553, 18.071, 17.551, 17.019, 16.501, 16.025, 15.614, 15.287, 15.056
		},
		{
			7.315, 8.878, 10.487, 12.188, 14.141, 16.467, 19.07, 21.73, 23.79, 24.025,
			22.919, 21.541, 20.574, 19.999, 19.653, 19.419, 19.224, 19.015, 18.755, 18.426,
			18.029, 17.574, 17.084, 16.582, 16.092, 15.638, 15.24, 14.918, 14.683
		},
		{
			7.16, 8.862, 10.513, 12.125, 13.919, 15.965, 18.177, 20.333, 21.878, 22.221,
			21.554, 20.582, 19.828, 19.349, 19.067, 18.888, 18.738, 18.562, 18.322, 18.004,
			17.614, 17.168, 16.69, 16.202, 15.726, 15.282, 14.891, 14.568, 14.328
		},
		{
			7.004, 8.888, 10.502, 11.876, 13.419, 15.182, 17.045, 18.763, 19.966, 20.366,
			20.046, 19.425, 18.995, 18.725, 18.563, 18.461, 18.365, 18.223, 17.997, 17.676,
			17.276, 16.823, 16.343, 15.858, 15.386, 14.946, 14.554, 14.228, 13.981
		},
		{
			6.891, 8.729, 10.173, 11.289, 12.612, 14.163, 15.774, 17.216, 18.251, 18.73,
			18.707, 18.451, 18.262, 18.167, 18.124, 18.103, 18.065, 17.96, 17.741, 17.401,
			16.978, 16.506, 16.015, 15.525, 15.054, 14.611, 14.216, 13.887, 13.634
		},
		{
			6.463, 7.982, 9.216, 10.266, 11.543, 13.018, 14.494, 15.797, 16.778, 17.363,
			17.597, 17.637, 17.646, 17.681, 17.731, 17.776, 17.786, 17.719, 17.5, 17.128,
			16.676, 16.183, 15.678, 15.179, 14.704, 14.259, 13.864, 13.534, 13.28
		},
		{
			5.829, 7.094, 8.171, 9.162, 10.475, 11.923, 13.324, 14.561, 15.542, 16.231,
			16.659, 16.915, 17.091, 17.236, 17.358, 17.445, 17.474, 17.411, 17.185, 16.801,
			16.335, 15.829, 15.311, 14.803, 14.322, 13.879, 13.489, 13.165, 12.914
		},
		{
			5.182, 6.321, 7.366, 8.424, 9.661, 11.013, 12.335, 13.525, 14.519, 15.291,
			15.858, 16.269, 16.575, 16.811, 16.985, 17.091, 17.111, 17.018, 16.78, 16.405,
			15.94, 15.429, 14.905, 14.392, 13.909, 13.471, 13.09, 12.775, 12.534
		},
		{
			4.606, 5.699, 6.758, 7.849, 9.034, 10.289, 11.529, 12.675, 13.674, 14.503,
			15.166, 15.687, 16.09, 16.395, 16.605, 16.717, 16.717, 16.594, 16.337, 15.961,
			15.498, 14.987, 14.46, 13.946, 13.465, 13.036, 12.667, 12.368, 12.14
		},
		{
			4.108, 5.189, 6.261, 7.361, 8.511, 9.696, 10.868, 11.973, 12.968, 13.832,
			14.559, 15.155, 15.63, 15.986, 16.221, 16.33, 16.308, 16.155, 15.876, 15.49,
			15.023, 14.509, 13.98, 13.467, 12.993, 12.576, 12.225, 11.945, 11.736
		},
		{
			3.67, 4.748, 5.829, 6.927, 8.05, 9.187, 10.307, 11.374, 12.359, 13.241,
			14.008, 14.657, 15.184, 15.58, 15.833, 15.934, 15.887, 15.704, 15.402, 15.0,
			14.525, 14.006, 13.475, 12.963, 12.497, 12.097, 11.77, 11.515, 11.329
		},
		{
			3.27, 4.348, 5.431, 6.524, 7.625, 8.725, 9.804, 10.839, 11.809, 12.695,
			13.486, 14.169, 14.735, 15.164, 15.432, 15.522, 15.448, 15.236, 14.91, 14.494,
			14.011, 13.489, 12.955, 12.444, 11.987, 11.609, 11.311, 11.085, 10.925
		},
		{
			2.89, 3.967, 5.047, 6.132, 7.215, 8.284, 9.327, 10.333, 11.284, 12.165,
			12.964, 13.666, 14.259, 14.717, 15.001, 15.074, 14.972, 14.737, 14.397, 13.973,
			13.489, 12.968, 12.437, 11.926, 11.479, 11.129, 10.865, 10.669, 10.533
		},
		{
			2.516, 3.587, 4.66, 5.734, 6.8, 7.839, 8.852, 9.829, 10.758, 11.626,
			12.418, 13.123, 13.723, 14.196, 14.499, 14.552, 14.435, 14.194, 13.853, 13.436,
			12.963, 12.456, 11.938, 11.44, 11.001, 10.685, 10.451, 10.279, 10.163
		},
		{
			2.138, 3.199, 4.259, 5.315, 6.356, 7.373, 8.36, 9.31, 10.214, 11.06,
			11.835, 12.523, 13.108, 13.563, 13.846, 13.92, 13.823, 13.599, 13.278, 12.883,
			12.435, 11.956, 11.471, 11.008, 10.607, 10.302, 10.08, 9.921, 9.818
		},
		{
			1.748, 2.795, 3.838, 4.872, 5.889, 6.882, 7.843, 8.767, 9.643, 10.461,
			11.209, 11.87, 12.426, 12.852, 13.119, 13.212, 13.149, 12.96, 12.674, 12.315,
			11.905, 11.468, 11.027, 10.61, 10.247, 9.959, 9.744, 9.592, 9.496
		}
	};

	/// <summary>
	/// The grid in use, shared by `LookupValue`, `Describe` and `IsLoaded`. Only a successful
	/// `TryLoad` replaces it, so a failed load keeps the previous grid.
	/// </summary>
	private static GridData? activeGrid;

	/// <summary>
	/// Set before the default search starts, so the search runs at most once even if it finds
	/// nothing.
	/// </summary>
	private static bool defaultsSearched;

	/// <summary>
	/// These structs wrap a reader, grid or stream so helpers can take them by `ref`.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct BinaryReaderRef
	{
		public BinaryReader Reader;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct GridRef
	{
		public GridData Grid;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct StreamRef
	{
		public FileStream Stream;
	}

	/// <summary>
	/// Returns one fixed resource text when no grid is loaded; otherwise it wraps the loaded grid's
	/// file name between two resource texts.
	/// </summary>
	[SpecialName]
	public static string Describe()
	{
		if (activeGrid == null)
		{
			return Resources.ResourceStrings.ow();
		}
		return Resources.ResourceStrings.oX() + activeGrid.FileName + Resources.ResourceStrings.KT();
	}

	[SpecialName]
	public static bool IsLoaded()
	{
		return activeGrid != null;
	}

	/// <summary>
	/// Returns the value together with a text naming where it came from, so callers can tell a grid
	/// result from a fallback result.
	/// </summary>
	public static (double distance, string source) LookupValue(double latitude, double longitude)
	{
		// This must run first so that the first lookup can pick up a default grid before
		// `activeGrid` is checked.
		EnsureDefaultGridLoaded();
		if (activeGrid != null)
		{
			double? gridValue = InterpolateGrid(activeGrid, latitude, longitude);
			// A null result (outside the grid or a rejected sample) or a non-finite result drops
			// through to the built-in table.
			if (gridValue.HasValue && !double.IsNaN(gridValue.Value) && !double.IsInfinity(gridValue.Value))
			{
				return (distance: gridValue.Value, source: Describe());
			}
		}
		// The fallback never returns null, because it clamps the point into the table.
		return (distance: InterpolateFallback(latitude, longitude), source: Resources.ResourceStrings.ow());
	}

	public static double Subtract(double left, double right)
	{
		return left - right;
	}

	public static double Add(double left, double right)
	{
		return left + right;
	}

	/// <summary>
	/// Loads a grid from `path` and reports the outcome in `message`. `activeGrid` changes only on
	/// a true return. Any exception thrown while reading is caught and becomes a false return, with
	/// the exception text in `message`.
	/// </summary>
	public static bool TryLoad(string path, out string message)
	{
		message = Resources.ResourceStrings.C();
		// Blank paths and missing files are rejected before any reading is attempted.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
		{
			message = Resources.ResourceStrings.ox();
			return false;
		}
		try
		{
			// The extension is lowercased first, so the comparisons below ignore case.
			string extension = Path.GetExtension(path).ToLowerInvariant();
			if (extension == Resources.ResourceStrings.oY())
			{
				GridData? binaryGrid = ReadBinaryGrid(path);
				if (binaryGrid == null)
				{
					message = Resources.ResourceStrings.oy();
					return false;
				}
				// The global field is swapped in only after the reader has returned a complete
				// grid.
				activeGrid = binaryGrid;
				message = string.Format(Resources.ResourceStrings.oZ(), binaryGrid.FileName, binaryGrid.XCount, binaryGrid.YCount);
				return true;
			}
			if (extension == Resources.ResourceStrings.oz())
			{
				GridData? imageGrid = ReadImageGrid(path);
				if (imageGrid == null)
				{
					message = Resources.ResourceStrings.PA();
					return false;
				}
				activeGrid = imageGrid;
				message = string.Format(Resources.ResourceStrings.Pa(), imageGrid.FileName, imageGrid.XCount, imageGrid.YCount);
				return true;
			}
			message = Resources.ResourceStrings.PB();
			return false;
		}
		catch (Exception ex)
		{
			// A read error also leaves `activeGrid` unchanged.
			message = Resources.ResourceStrings.Pb() + ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Searches known folders once for a grid file and stops at the first file `TryLoad` accepts.
	/// The fixed folders are searched before any found under Program Files, and within a folder the
	/// first file pattern is tried before the second.
	/// </summary>
	private static void EnsureDefaultGridLoaded()
	{
		if (defaultsSearched)
		{
			return;
		}
		// Setting the flag here, before any I/O, means an exception or an empty search is never
		// retried. A later `TryLoad` call can still load a grid.
		defaultsSearched = true;
		List<string> folders = new List<string>
		{
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Resources.ResourceStrings.Hd(), Resources.ResourceStrings.PC(), Resources.ResourceStrings.Pc()),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.ResourceStrings.Hx(), Resources.ResourceStrings.PD(), Resources.ResourceStrings.Pd()),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.ResourceStrings.Hx(), Resources.ResourceStrings.PE(), Resources.ResourceStrings.Pd()),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.ResourceStrings.Pe(), Resources.ResourceStrings.PF())
		};
		try
		{
			// Subfolders of Program Files that match the pattern are added only if their data
			// folder exists. Any error while listing them is ignored, so only the fixed folders
			// are searched.
			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			if (Directory.Exists(programFiles))
			{
				foreach (string installFolder in Directory.EnumerateDirectories(programFiles, Resources.ResourceStrings.Pf()))
				{
					string candidate = Path.Combine(installFolder, Resources.ResourceStrings.PG(), Resources.ResourceStrings.Pg());
					if (Directory.Exists(candidate))
					{
						folders.Add(candidate);
					}
				}
			}
		}
		catch
		{
		}
		// Errors in one folder are swallowed, so the search moves on to the next folder.
		foreach (string folder in folders)
		{
			if (!Directory.Exists(folder))
			{
				continue;
			}
			try
			{
				using IEnumerator<string> primaryFiles = Directory.EnumerateFiles(folder, Resources.ResourceStrings.PH()).GetEnumerator();
				// Each file is loaded in full by `TryLoad`; files it rejects are skipped.
				while (primaryFiles.MoveNext())
				{
					if (TryLoad(primaryFiles.Current, out var _))
					{
						return;
					}
				}
				using (IEnumerator<string> secondaryFiles = Directory.EnumerateFiles(folder, Resources.ResourceStrings.Ph()).GetEnumerator())
				{
					while (secondaryFiles.MoveNext())
					{
						if (TryLoad(secondaryFiles.Current, out var _))
						{
							return;
						}
					}
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Clamps the point to the table area and blends the four surrounding entries. Points outside
	/// the area take the nearest edge value.
	/// </summary>
	private static double InterpolateFallback(double latitude, double longitude)
	{
		double maxLatitude = 1.0;
		double maxLongitude = -68.0;
		// Example: latitude 5 clamps to 1 and longitude -90 clamps to -82.
		double clampedLatitude = global::App.Utilities.Clamp(latitude, -19.0, maxLatitude);
		double clampedLongitude = global::App.Utilities.Clamp(longitude, -82.0, maxLongitude);
		double row = (clampedLatitude - -19.0) / 0.5;
		double column = (clampedLongitude - -82.0) / 0.5;
		// At the top edge, row = (1 + 19) / 0.5 = 40. Capping the index at 39 keeps `rowIndex + 1`
		// within the 41 rows, and the fraction becomes 1, which selects row 40. Columns are capped
		// at 27 the same way.
		int rowIndex = Math.Min((int)Math.Floor(row), 39);
		int columnIndex = Math.Min((int)Math.Floor(column), 27);
		// Example: latitude -18.8 gives row 0.4, so index 0 and fraction 0.4, and the result is
		// 60% row 0 plus 40% row 1.
		double rowFraction = row - (double)rowIndex;
		double columnFraction = column - (double)columnIndex;
		double value00 = FallbackTable[rowIndex, columnIndex];
		double value10 = FallbackTable[rowIndex + 1, columnIndex];
		double value01 = FallbackTable[rowIndex, columnIndex + 1];
		double value11 = FallbackTable[rowIndex + 1, columnIndex + 1];
		// This is the standard bilinear weighting; the four weights always sum to 1.
		return value00 * (1.0 - rowFraction) * (1.0 - columnFraction) + value10 * rowFraction * (1.0 - columnFraction) + value01 * (1.0 - rowFraction) * columnFraction + value11 * rowFraction * columnFraction;
	}

	/// <summary>
	/// Returns null when the point is outside the grid or the grid has no samples for its layout.
	/// `LookupValue` then uses the fallback.
	/// </summary>
	private static double? InterpolateGrid(GridData grid, double latitude, double longitude)
	{
		GridRef gridRef = default(GridRef);
		gridRef.Grid = grid;
		// Latitude is checked against `MinX` and `MaxX` before longitude is touched.
		if (latitude < gridRef.Grid.MinX || latitude > gridRef.Grid.MaxX)
		{
			return null;
		}
		double lon = longitude;
		// Grids whose longitude range starts at 0 or above take negative longitudes shifted by
		// 360. For example, -10 becomes 350.
		if (gridRef.Grid.MinY >= 0.0 && lon < 0.0)
		{
			lon += 360.0;
		}
		if (lon < gridRef.Grid.MinY || lon > gridRef.Grid.MaxY)
		{
			return null;
		}
		// Regional layout: rows run from `MinX` upward in steps of `StepX`.
		if (!gridRef.Grid.IsGlobalGrid && gridRef.Grid.Samples != null)
		{
			double row = (latitude - gridRef.Grid.MinX) / gridRef.Grid.StepX;
			double column = (lon - gridRef.Grid.MinY) / gridRef.Grid.StepY;
			// Clamping to count - 2 keeps the +1 neighbour in range. A point exactly on the last
			// row gets index count - 2 and fraction 1.
			int rowIndex = global::App.Utilities.Clamp((int)Math.Floor(row), 0, gridRef.Grid.XCount - 2);
			int columnIndex = global::App.Utilities.Clamp((int)Math.Floor(column), 0, gridRef.Grid.YCount - 2);
			double rowFraction = row - (double)rowIndex;
			double columnFraction = column - (double)columnIndex;
			float value00 = gridRef.Grid.Samples[rowIndex * gridRef.Grid.YCount + columnIndex];
			float value10 = gridRef.Grid.Samples[(rowIndex + 1) * gridRef.Grid.YCount + columnIndex];
			float value01 = gridRef.Grid.Samples[rowIndex * gridRef.Grid.YCount + columnIndex + 1];
			float value11 = gridRef.Grid.Samples[(rowIndex + 1) * gridRef.Grid.YCount + columnIndex + 1];
			// If any corner sample exceeds 500 in absolute value, the cell is rejected as a whole.
			if (Math.Abs(value00) > 500f || Math.Abs(value10) > 500f || Math.Abs(value01) > 500f || Math.Abs(value11) > 500f)
			{
				return null;
			}
			return (double)value00 * (1.0 - rowFraction) * (1.0 - columnFraction) + (double)value10 * rowFraction * (1.0 - columnFraction) + (double)value01 * (1.0 - rowFraction) * columnFraction + (double)value11 * rowFraction * columnFraction;
		}
		// Global layout: row 0 is latitude 90, and rows run southward.
		if (gridRef.Grid.IsGlobalGrid && gridRef.Grid.RawSamples != null)
		{
			// Example: 721 rows give StepX = 180 / 720 = 0.25, so latitude 45 falls on row (90 -
			// 45) / 0.25 = 180.
			double row = (90.0 - latitude) / gridRef.Grid.StepX;
			// The double modulo maps any longitude into the range 0 to 360 before dividing. For
			// example, -10 gives 350, which with 1440 columns (step 0.25) lands on column 1400.
			double column = (((lon % 360.0) + 360.0) % 360.0) / gridRef.Grid.StepY;
			int rowIndex = global::App.Utilities.Clamp((int)Math.Floor(row), 0, gridRef.Grid.XCount - 2);
			// Columns wrap instead of clamping, so with 1440 columns, column 1439 blends with
			// column 0.
			int columnIndex = (int)Math.Floor(column) % gridRef.Grid.YCount;
			int nextColumnIndex = (columnIndex + 1) % gridRef.Grid.YCount;
			double rowFraction = row - (double)rowIndex;
			double columnFraction = column - Math.Floor(column);
			return SampleAt(rowIndex, columnIndex, ref gridRef) * (1.0 - rowFraction) * (1.0 - columnFraction) + SampleAt(rowIndex + 1, columnIndex, ref gridRef) * rowFraction * (1.0 - columnFraction) + SampleAt(rowIndex, nextColumnIndex, ref gridRef) * (1.0 - rowFraction) * columnFraction + SampleAt(rowIndex + 1, nextColumnIndex, ref gridRef) * rowFraction * columnFraction;
		}
		return null;
	}

	/// <summary>
	/// Reads the regional binary layout. The header is 40 big-endian bytes: four doubles (minimum
	/// latitude, minimum longitude, row step, column step) and two 32-bit counts. The samples
	/// follow as big-endian floats. The method returns null for any header or length that does not
	/// fit.
	/// </summary>
	private static GridData? ReadBinaryGrid(string path)
	{
		BinaryReaderRef readerRef = default(BinaryReaderRef);
		using FileStream fileStream = File.OpenRead(path);
		readerRef.Reader = new BinaryReader(fileStream);
		try
		{
			// 40 bytes is the header alone: 4 × 8 + 2 × 4.
			if (fileStream.Length < 40)
			{
				return null;
			}
			double minX = ReadBigEndianDouble(ref readerRef);
			double minY = ReadBigEndianDouble(ref readerRef);
			double stepX = ReadBigEndianDouble(ref readerRef);
			double stepY = ReadBigEndianDouble(ref readerRef);
			int xCount = ReadBigEndianInt32(ref readerRef);
			int yCount = ReadBigEndianInt32(ref readerRef);
			// A grid needs at least 2 rows and 2 columns for bilinear blending. Larger counts are
			// capped.
			if (xCount < 2 || yCount < 2 || xCount > 20000 || yCount > 40000)
			{
				return null;
			}
			long sampleCount = (long)xCount * (long)yCount;
			// Example: 3 rows × 4 columns is 12 samples, so the file must hold at least 40 + 48 =
			// 88 bytes.
			if (fileStream.Length < 40 + sampleCount * 4)
			{
				return null;
			}
			byte[] bytes = readerRef.Reader.ReadBytes((int)(sampleCount * 4));
			float[] samples = new float[sampleCount];
			for (long index = 0L; index < sampleCount; index++)
			{
				int offset = (int)(index * 4);
				// Each 4-byte group is reversed into a new array before `BitConverter.ToSingle`,
				// turning big-endian order into little-endian order.
				byte[] value = new byte[4]
				{
					bytes[offset + 3],
					bytes[offset + 2],
					bytes[offset + 1],
					bytes[offset]
				};
				samples[index] = BitConverter.ToSingle(value, 0);
			}
			// The maxima are derived, not read: min + (count - 1) × step. For example, min 10, 3
			// rows and step 0.5 give a maximum of 11.
			return new GridData
			{
				SourcePath = path,
				FileName = Path.GetFileName(path),
				IsGlobalGrid = false,
				MinX = minX,
				MaxX = minX + (double)(xCount - 1) * stepX,
				MinY = minY,
				MaxY = minY + (double)(yCount - 1) * stepY,
				StepX = stepX,
				StepY = stepY,
				XCount = xCount,
				YCount = yCount,
				Samples = samples
			};
		}
		finally
		{
			if (readerRef.Reader != null)
			{
				((IDisposable)readerRef.Reader).Dispose();
			}
		}
	}

	/// <summary>
	/// Reads the global image layout. A fixed first line is followed by prefixed header lines that
	/// may set the offset and scale, then a "width height" line, then a fixed line, then width ×
	/// height big-endian 16-bit samples. The method returns null if any part does not match.
	/// </summary>
	private static GridData? ReadImageGrid(string path)
	{
		StreamRef streamRef = default(StreamRef);
		streamRef.Stream = File.OpenRead(path);
		try
		{
			// The first line must match exactly after trimming, or the file is rejected.
			if (ReadLine(ref streamRef).Trim() != Resources.ResourceStrings.PI())
			{
				return null;
			}
			// These are the defaults used when the header does not set offset or scale. With them,
			// a raw value of 36000 maps to -108 + 0.003 × 36000 = 0.
			double offset = -108.0;
			double scale = 0.003;
			string sizeLine = Resources.ResourceStrings.C();
			while (streamRef.Stream.Position < streamRef.Stream.Length)
			{
				string line = ReadLine(ref streamRef).Trim();
				if (string.IsNullOrEmpty(line))
				{
					continue;
				}
				// The first non-empty line without the header prefix ends the header and is taken
				// as the size line.
				if (!line.StartsWith(Resources.ResourceStrings.bx()))
				{
					sizeLine = line;
					break;
				}
				if (line.StartsWith(Resources.ResourceStrings.Pi(), StringComparison.OrdinalIgnoreCase))
				{
					// The prefix length is skipped before parsing. If the parse fails, `TryParse`
					// sets the value to 0 rather than leaving the default.
					double.TryParse(line.Substring(9).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out offset);
				}
				else if (line.StartsWith(Resources.ResourceStrings.PJ(), StringComparison.OrdinalIgnoreCase))
				{
					double.TryParse(line.Substring(8).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scale);
				}
			}
			// The size line is split on spaces and tabs; the first token is the width (columns)
			// and the second the height (rows).
			string[] parts = sizeLine.Split(new char[2] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height) || width < 1 || height < 2)
			{
				return null;
			}
			// The line after the size line must match a fixed text before the sample bytes begin.
			if (ReadLine(ref streamRef).Trim() != Resources.ResourceStrings.Pj())
			{
				return null;
			}
			long sampleCount = (long)height * (long)width;
			// Both the remaining length and the actual read count are checked, so a short file
			// returns null rather than partial data.
			if (streamRef.Stream.Length - streamRef.Stream.Position < sampleCount * 2)
			{
				return null;
			}
			byte[] bytes = new byte[sampleCount * 2];
			if (streamRef.Stream.Read(bytes, 0, bytes.Length) < bytes.Length)
			{
				return null;
			}
			ushort[] rawSamples = new ushort[sampleCount];
			for (long index = 0L; index < sampleCount; index++)
			{
				int position = (int)(index * 2);
				// Each sample is two bytes, high byte first.
				rawSamples[index] = (ushort)((bytes[position] << 8) | bytes[position + 1]);
			}
			// The global layout always covers latitudes -90 to 90 and longitudes 0 to 360. Rows
			// include both ends, so the row step is 180 / (height - 1). Columns wrap, so the
			// column step is 360 / width.
			return new GridData
			{
				SourcePath = path,
				FileName = Path.GetFileName(path),
				IsGlobalGrid = true,
				MinX = -90.0,
				MaxX = 90.0,
				MinY = 0.0,
				MaxY = 360.0,
				StepX = 180.0 / (double)(height - 1),
				StepY = 360.0 / (double)width,
				XCount = height,
				YCount = width,
				Offset = offset,
				Scale = scale,
				RawSamples = rawSamples
			};
		}
		finally
		{
			if (streamRef.Stream != null)
			{
				((IDisposable)streamRef.Stream).Dispose();
			}
		}
	}

	/// <summary>
	/// Converts one raw global sample using the grid's `Offset` and `Scale`. It relies on the
	/// caller having checked that `RawSamples` is not null.
	/// </summary>
	private static double SampleAt(int row, int column, ref GridRef gridRef)
	{
		return gridRef.Grid.Offset + gridRef.Grid.Scale * (double)(int)gridRef.Grid.RawSamples![row * gridRef.Grid.YCount + column];
	}

	/// <summary>
	/// Reads 8 bytes and reverses them on little-endian machines, so the file's big-endian double
	/// is decoded correctly.
	/// </summary>
	private static double ReadBigEndianDouble(ref BinaryReaderRef readerRef)
	{
		byte[] bytes = readerRef.Reader.ReadBytes(8);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes);
		}
		return BitConverter.ToDouble(bytes, 0);
	}

	private static int ReadBigEndianInt32(ref BinaryReaderRef readerRef)
	{
		byte[] bytes = readerRef.Reader.ReadBytes(4);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes);
		}
		return BitConverter.ToInt32(bytes, 0);
	}

	/// <summary>
	/// Reads bytes up to a line feed and turns each byte into one char. Carriage returns are
	/// dropped, so both LF and CRLF endings work. At end of stream it returns whatever text was
	/// gathered.
	/// </summary>
	private static string ReadLine(ref StreamRef streamRef)
	{
		StringBuilder builder = new StringBuilder();
		int value;
		while ((value = streamRef.Stream.ReadByte()) != -1)
		{
			switch (value)
			{
			// A line feed exits both the switch and the loop; the line feed itself is consumed and
			// not returned.
			case 10:
				break;
			default:
				builder.Append((char)value);
				continue;
			// A carriage return is skipped without being added to the line.
			case 13:
				continue;
			}
			break;
		}
		return builder.ToString();
	}
}
