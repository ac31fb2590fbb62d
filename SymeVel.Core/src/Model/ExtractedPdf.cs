/*
 * Small option enums for text markup, drawn shapes and alignment.
 */
namespace SymeVel.Core.Model;

public enum MarkupKind { Highlight, Underline, StrikeOut }
public enum ShapeKind { Rectangle, Ellipse, Line, Arrow }
public enum TextAlign { Left, Center, Right }
