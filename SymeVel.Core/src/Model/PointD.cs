namespace SymeVel.Core.Model;

/// <summary>A 2D point for annotation geometry.</summary>
public readonly record struct PointD(double X, double Y);
