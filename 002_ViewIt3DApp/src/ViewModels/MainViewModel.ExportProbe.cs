#pragma warning disable CS0169, CS0414

using System.Windows.Media;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// The small data shapes used by export, probing and the deviation report.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
	/// <summary>Counts what an import would deliver without keeping any of it.</summary>
	private sealed partial class ExportProbe : IImportSink
	{
		public void AddPoints(PointChunk chunk)
		{
			// Each chunk adds its vertex count and the chunk itself is not kept, so totals build
			// up across chunks: chunks of 1000 and 500 vertices give 1500.
			Points += chunk.VertexCount;
		}

		public void AddDirections(DirectionChunk chunk)
		{
			// Directions are tallied the same way as points, by the chunk's count, in a separate
			// total.
			Directions += chunk.Count;
		}

		/// <summary>
		/// Progress is ignored here, because the counts are the only thing this sink produces.
		/// </summary>
		public void ReportProgress(double fraction)
		{
		}
	}

	/// <summary>Whether an export succeeded, and the message to show for it.</summary>
	private sealed record ExportOutcome(bool Ok, string Text);

	/// <summary>One object to export: where it goes, why it may be skipped, and whether it overwrites its source.</summary>
	internal sealed record ExportPlan(SceneObjectViewModel View, string Target, string Skip, bool ReplacesSource);

	/// <summary>An object's probe surfaces together with its pose and offset.</summary>
	private sealed record SurfaceEntry(SceneObject Object, RigidTransform Pose, Vec3d Offset, int HiddenKey, long Count, List<ProbeSurface> Surfaces);

	/// <summary>The result of writing a STEP file.</summary>
	private sealed record StepWritten(int Written, bool[] Keep, int Replacements, double Seconds);

	/// <summary>The faces of one object and which of them are seen.</summary>
	private sealed record FaceAnalysis(SceneObjectViewModel Owner, string HiddenKey, bool Inside, FaceMesh Mesh, FaceSeen[] Seen);

	/// <summary>Everything the deviation report needs to lay out a page.</summary>
	private sealed partial record DeviationReportSource(
		string Title,
		string Heading,
		string SubHeading,
		IReadOnlyList<(string, string)> Rows,
		double ToleranceAbove,
		double ToleranceBelow,
		double RangeAbove,
		double RangeBelow,
		Func<double, Color> Color,
		DeviationStatistics Stats,
		string PointsText,
		bool WithFlagsAndMeasures,
		string? Note = null);
}
