/*
 * Immutable records holding a publication's editor state: crop and transform, colour filter, video
 * trim and mute, and positioned overlays.
 */
using System.Collections.Immutable;

namespace CaltaTor.Core;

/// <summary>
/// Aspect defaults to 9.0 / 16, which is 0.5625, and is nullable, so it can be left unset.
/// </summary>
public sealed record PublicationCrop(
	int QuarterTurns = 0,
	bool Mirror = false,
	PublicationFit Fit = PublicationFit.Fit,
	double Zoom = 1,
	double PanX = 0,
	double PanY = 0,
	double? Aspect = 9.0 / 16);

public sealed record PublicationFilter(
	PublicationEditorFilter Kind = PublicationEditorFilter.Original,
	double Intensity = 0.7);

/// <summary>
/// Start and End both default to 0.
/// </summary>
public sealed record PublicationVideoEdit(double Start = 0, double End = 0, bool Muted = false);

public readonly record struct PublicationPoint(double X, double Y);

/// <summary>
/// Opacity is the only parameter with a default, so every other value must be supplied.
/// </summary>
public sealed record PublicationOverlay(
	string Id,
	PublicationElementKind Kind,
	string Text,
	string AssetId,
	string Color,
	double Size,
	double X,
	double Y,
	double Scale,
	double Angle,
	ImmutableArray<PublicationPoint> Points,
	double Opacity = 1);
