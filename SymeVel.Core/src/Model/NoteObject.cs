/*
 * Comment note whose author defaults to the OS user name and creation time to local now; always an
 * annotation.
 */
namespace SymeVel.Core.Model;

/// <summary>A comment note ("Kommentar"); always an annotation.</summary>
public sealed class NoteObject : EditObject
{
    public string Text { get; set; } = "";
    public string Author { get; set; } = Environment.UserName;
    public uint Color { get; set; } = 0x00FFC24D;
    public DateTime Created { get; set; } = DateTime.Now;

    public override bool AlwaysAnnotation => true;
    public override string DisplayName => "Kommentar";
}
