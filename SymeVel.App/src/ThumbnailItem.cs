/*
 * Holds the bindable state of one page thumbnail: the page, its displayed number, the rendered
 * bitmap and the rotation it was rendered at. Property changes are raised so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using SymeVel.Core.Model;

namespace SymeVel.App;

public sealed class ThumbnailItem : INotifyPropertyChanged
{
  private Bitmap? _bitmap;
  private int _number;

  public ThumbnailItem(PageEntry page) => Page = page;
  public PageEntry Page { get; }
  public double Width { get; private set; }
  public double Height { get; private set; }
  public int Number { get => _number; set { _number = value; OnChanged(); } }
  public Bitmap? Bitmap { get => _bitmap; set { _bitmap = value; OnChanged(); } }
  public int RenderedRotation { get; set; } = -1;
  public event PropertyChangedEventHandler? PropertyChanged;
  private void OnChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

  public void UpdateSize()
  {
    (double w, double h) = Page.DisplaySize;
    const double boxWidth = 148, boxHeight = 190;
    // The page is fitted into a 148×190 box while keeping its aspect ratio. For example, a 595×842
    // page gives scale min(0.249, 0.226) = 0.226, so the thumbnail is 134×190.
    var scale = Math.Min(boxWidth / w, boxHeight / h);
    Width = Math.Round(w * scale);
    Height = Math.Round(h * scale);
    // Width and Height have private setters without notification, so both changes are raised here.
    OnChanged(nameof(Width));
    OnChanged(nameof(Height));
  }
}
