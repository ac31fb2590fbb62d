/*
 * Wires the main window's commands: creating a PDF from images, the recent-files lists,
 * drag-and-drop, theme and canvas switches, undo/redo, zoom, page navigation, panel and fullscreen
 * toggles, keyboard shortcuts, and saving and restoring the window's placement. Most handlers read
 * or write `_settings` and save it at once, then refresh the affected UI. Actions on a document go
 * through `_session` and `Viewer`, and are guarded for the case where no document is open. A Win32
 * hook fixes the maximized size of the borderless window so it fits the monitor's work area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using SymeVel.Controls;
using SymeVel.Dialogs;
using SymeVel.Panels;
using SymeVel.Services;
using SymeVel.Viewer;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;

namespace SymeVel;

/// <summary>Das Hauptfenster: Ribbon, Navigation, Viewer und Eigenschaften.</summary>
public partial class MainWindow : Window
{
	private void OnNewFromImages(object sender, RoutedEventArgs e)
	{
		// Asks about unsaved changes before the file dialog opens, so a refusal costs the user no
		// file picking.
		if (!ConfirmDiscard()) return;
		var dialog = new OpenFileDialog
		{
			Title = "Bilder auswählen",
			Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
			Multiselect = true,
		};
		if (dialog.ShowDialog(this) == true) CreateFromImages(dialog.FileNames);
	}

	private void CreateFromImages(IReadOnlyList<string> files)
	{
		RunWithErrors("PDF aus Bildern", () =>
		{
			// The wait cursor is reset in the finally block, so it clears even when loading throws
			// and `RunWithErrors` then shows the message.
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// Files are sorted by name, ignoring case, before conversion, so the page order
				// follows the file names and not the order the picker or drop returned.
				var bytes = files.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
					.Select(ImageLoader.LoadAsPdfCompatible).ToList();
				var pdf = SymeVel.Core.Writing.ImagePdf.Create(bytes, 18);
				// A single "scan.jpg" becomes "scan.pdf"; any larger set is named "Bilder.pdf".
				string name = files.Count == 1 ? Path.GetFileNameWithoutExtension(files[0]) + ".pdf" : "Bilder.pdf";
				var session = PdfSession.FromBytes(pdf, name);
				session.MarkDirty();           // speicherbar, aber noch nicht gespeichert
				LoadSession(session);
				SetStatus($"{files.Count} Bild(er) als PDF · Speichern nicht vergessen");
			}
			finally { Mouse.OverrideCursor = null; }
		});
	}

	private void RebuildRecentFiles()
	{
		RecentPanel.Children.Clear();
		EmptyRecentPanel.Children.Clear();
		// Paths that no longer exist are skipped at display time only and stay in the settings
		// list; at most 10 are shown.
		var files = _settings.RecentFiles.Where(File.Exists).Take(10).ToList();

		// With no usable entries, both the side panel and the start-screen panel get the same
		// muted hint.
		if (files.Count == 0)
		{
			var recentHint = new TextBlock { Text = "Noch keine Dateien geöffnet.", Margin = new Thickness(6, 6, 0, 0) };
			recentHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
			RecentPanel.Children.Add(recentHint);
			var emptyHint = new TextBlock { Text = "Noch keine Dateien geöffnet.", Margin = new Thickness(6, 2, 0, 0) };
			emptyHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
			EmptyRecentPanel.Children.Add(emptyHint);
			return;
		}

		foreach (string file in files)
		{
			var button = new IconButton
			{
				Glyph = "\uE8A5", Label = Path.GetFileName(file), ToolTip = file,
				HorizontalAlignment = HorizontalAlignment.Left, Width = 210,
				HorizontalContentAlignment = HorizontalAlignment.Left,
			};
			// Each iteration of a C# foreach gets a fresh `file` variable, so every button opens
			// its own path.
			button.Click += (_, _) => OpenPath(file);
			RecentPanel.Children.Add(button);
		}

		// The start-screen list shows only the first five entries and adds the folder after the
		// name.
		foreach (string file in files.Take(5))
		{
			var button = new IconButton
			{
				Glyph = "\uE8A5", Label = Path.GetFileName(file) + "   ·   " + Path.GetDirectoryName(file),
				ToolTip = file, HorizontalAlignment = HorizontalAlignment.Left,
			};
			button.Click += (_, _) => OpenPath(file);
			EmptyRecentPanel.Children.Add(button);
		}
	}

	private void OnFileDrop(object sender, DragEventArgs e)
	{
		// Drops that carry no file list, or an empty one, are ignored.
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

		var target = e.OriginalSource as DependencyObject;
		// Dropping onto the thumbnail list while a document is open appends the files as pages at
		// the end. `BeginInvoke` runs the work after the drop handler returns.
		if (target != null && ThumbList.IsAncestorOf(target) && _session != null)
		{
			// auf die Seitenleiste gezogen = Dateien als Seiten einfügen
			Dispatcher.BeginInvoke(() => InsertFilesAsPages(files, _session.Pages.Count, toStart: false));
			return;
		}

		// ein Bilder-Stapel aus dem Datei-Manager wird zu einem PDF ……
		var pdfs = files.Where(f => Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
		var images = files.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
		// Examples: three JPGs make one new PDF. One JPG alone, or JPGs mixed with a PDF, fall
		// through to opening: the first PDF if there is one, otherwise the first dropped file.
		if (pdfs.Count == 0 && images.Count > 1)
		{
			Dispatcher.BeginInvoke(() => { if (ConfirmDiscard()) CreateFromImages(images); });
			return;
		}

		// … sonst soll die PDF im Programm geöffnet werden (auch wenn andere Dateien mit dabei sind)
		Dispatcher.BeginInvoke(() => OpenPath(pdfs.FirstOrDefault() ?? files[0]));
	}

	private void OnProperties(object sender, RoutedEventArgs e)
	{
		if (_session == null) return;
		PropertiesDialog.Show(this, _session);
		// The dialog can change document properties, so the title is refreshed afterwards.
		UpdateTitle();
	}

	private void OnEmbedToggle(object sender, RoutedEventArgs e)
	{
		// A null `IsChecked` counts as off.
		_settings.EmbedObjects = EmbedToggle.IsChecked == true;
		_settings.Save();
		SetStatus(_settings.EmbedObjects
			? "Objekte werden beim Speichern fest in die Seite eingebettet."
			: "Objekte werden als Anmerkungen gespeichert (in anderen PDF-Programmen bearbeitbar).");
	}

	private void OnThemeNeon(object sender, RoutedEventArgs e) => SwitchTheme("Neon");
	private void OnThemeDark(object sender, RoutedEventArgs e) => SwitchTheme("Dark");

	/// <summary>
	/// Wechselt das Gesamtdesign. Die App wird dafür neu gestartet, denn erst danach werden
	/// alle Fenster, Menüs und Container mit dem neuen Design aufgebaut. Bevor gewechselt wird,
	/// fragen wir nach, falls noch nicht gespeicherte Änderungen vorliegen.
	/// </summary>
	private void SwitchTheme(string theme)
	{
		// die Schalter den aktuellen Stand zeigen lassen
		ThemeNeonToggle.IsChecked = _settings.Theme != "Dark";
		// Both toggles are first reset to the stored theme. If the user cancels below, the toggle
		// that was just clicked does not stay checked.
		ThemeDarkToggle.IsChecked = _settings.Theme == "Dark";

		// Picking the active theme does nothing.
		if (_settings.Theme == theme) return;
		if (!Confirm("Design wechseln",
			$"Zum {(theme == "Dark" ? "schlichten Dark Mode" : "Neon-Design")} wechseln? SymeVel wird dafür neu gestartet.")) return;
		// The user confirms the restart first, and only then the discarding of unsaved changes;
		// refusing either leaves the theme unchanged.
		if (!ConfirmDiscard()) return;

		_settings.Theme = theme;
		_settings.Save();

		// Datei merken, damit sie nach dem Neustart geöffnet ist
		string? file = _session?.FilePath;
		// The new process gets the current file path in quotes, so paths with spaces survive. With
		// no path it starts without an argument. Start failures are swallowed; the theme is
		// already saved and applies on the next start.
		try
		{
			string? exe = Environment.ProcessPath;
			if (exe != null) Process.Start(new ProcessStartInfo(exe, file != null ? $"\"{file}\"" : "") { UseShellExecute = false });
		}
		catch { /* ohne Neustart bleibt das alte Design bis zum ersten Start */ }

		// The user already agreed to discard at the prompt above. Marking the session saved keeps
		// `OnClosing` from asking a second time during shutdown.
		_session?.MarkSaved(file ?? "");   // verhindert die Nachfrage beim Schließen
		// Shutting down closes this window, which runs `OnClosing` and `OnClosed` below.
		Application.Current.Shutdown();
	}

	private void OnAbout(object sender, RoutedEventArgs e) => AboutDialog.Show(this);

	private void OnShortcuts(object sender, RoutedEventArgs e) => MessageDialog.Show(this, "Tastenkürzel",
		"Tastenkürzel:\n" +
		"  Strg+O / S / Umschalt+S – Öffnen / Speichern / Speichern unter · Strg+P – Drucken\n" +
		"  Strg+Z / Y – Rückgängig / Wiederholen · Strg+C / X / V / D – Kopieren / Ausschneiden / Einfügen / Duplizieren\n" +
		"  Entf – Auswahl löschen · Pfeiltasten – verschieben (Umschalt = 10 pt)\n" +
		"  V – Auswählen · H – Hand · T – Text · Esc – Werkzeug beenden\n" +
		"  Strg+F – Suchen · F3 – nächster Treffer · Strg+Mausrad / Strg++ / Strg+- – Zoom\n" +
		"  Strg+0 – ganze Seite · Strg+1 – 100 % · Strg+2 – Seitenbreite · Bild↑/↓ – blättern · F11 – Vollbild",
		MessageBoxButton.OK, DialogIcon.Info);

	// ------------------------------------------------------------------
	//  Aktionen
	// ------------------------------------------------------------------

	private void OnUndo(object sender, RoutedEventArgs e) => Undo();
	private void OnRedo(object sender, RoutedEventArgs e) => Redo();

	private void Undo()
	{
		if (_session == null) return;
		// Pending edits are committed before `CanUndo` is checked, because the commit itself can
		// create the entry that is then undone.
		CommitPendingEdits();            // begonnenen Text vorher festhalten
		if (!_session.History.CanUndo) return;
		// The description is read before `Undo` runs, since afterwards it would describe the next
		// step instead.
		string what = _session.History.UndoDescription;
		_session.History.Undo();
		SetStatus("Rückgängig: " + what);
		// The properties panel is rebuilt because the undone change may have altered the selected
		// object.
		RebuildProperties();
	}

	private void Redo()
	{
		if (_session == null) return;
		CommitPendingEdits();
		if (!_session.History.CanRedo) return;
		string what = _session.History.RedoDescription;
		_session.History.Redo();
		SetStatus("Wiederholt: " + what);
		RebuildProperties();
	}

	// ------------------------------------------------------------------
	//  Zoom
	// ------------------------------------------------------------------

	private void UpdateZoomUi()
	{
		// `_updatingUi` stops `OnZoomSliderChanged` from feeding the slider value back into the
		// viewer while it is set here.
		_updatingUi = true;
		double percent = Viewer.Zoom * 100;
		// Only the slider is clamped to its range; the text shows the real zoom, even outside the
		// slider's limits.
		ZoomSlider.Value = Math.Clamp(percent, ZoomSlider.Minimum, ZoomSlider.Maximum);
		ZoomText.Text = $"{percent:0} %";
		_updatingUi = false;
	}

	private void OnZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		// Ignores slider changes raised while the UI is being synced or before the window has
		// loaded.
		if (_updatingUi || !IsLoaded) return;
		// Snaps to 5 % steps: a slider value of 123 gives Round(24.6) = 25, so 125 %, passed as
		// 1.25.
		Viewer.SetZoom(Math.Round(e.NewValue / 5) * 5 / 100);
	}

	private void OnZoomIn(object sender, RoutedEventArgs e) => Viewer.ZoomIn();
	private void OnZoomOut(object sender, RoutedEventArgs e) => Viewer.ZoomOut();
	private void OnFitWidth(object sender, RoutedEventArgs e) => Viewer.SetZoomMode(ZoomMode.FitWidth);
	private void OnFitPage(object sender, RoutedEventArgs e) => Viewer.SetZoomMode(ZoomMode.FitPage);
	private void OnZoom100(object sender, RoutedEventArgs e) => Viewer.SetZoom(1.0);

	// ------------------------------------------------------------------
	//  Seitennavigation
	// ------------------------------------------------------------------

	private void UpdatePageUi()
	{
		int count = _session?.Pages.Count ?? 0;
		PageCountText.Text = $"/ {count}";
		PagesCountText.Text = count.ToString();
		// The page box is not overwritten while the user is typing in it.
		if (!PageBox.IsKeyboardFocusWithin)
			PageBox.Text = count == 0 ? "" : (Viewer.CurrentPageIndex + 1).ToString();
		SyncThumbSelection();
	}

	private void OnPageBoxKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		// Text that is not a number is ignored; a valid entry is converted back to a zero-based
		// index. Focus returns to the viewer in both cases.
		if (int.TryParse(PageBox.Text.Trim(), out int page)) Viewer.GoToPage(page - 1);
		Viewer.Focus();
		e.Handled = true;
	}

	/// <summary>
	/// Both buttons clamp the index. With no session the upper bound is page 0.
	/// </summary>
	private void OnPrevPage(object sender, RoutedEventArgs e) => Viewer.GoToPage(Math.Max(0, Viewer.CurrentPageIndex - 1));
	private void OnNextPage(object sender, RoutedEventArgs e) => Viewer.GoToPage(Math.Min((_session?.Pages.Count ?? 1) - 1, Viewer.CurrentPageIndex + 1));

	// ------------------------------------------------------------------
	//  Ansicht
	// ------------------------------------------------------------------

	private void ApplyPanelVisibility()
	{
		// A width of zero plus Collapsed hides a panel fully; the widths 230 and 286 are the fixed
		// sizes when shown.
		SidebarColumn.Width = _settings.ShowSidebar ? new GridLength(230) : new GridLength(0);
		SidebarBorder.Visibility = _settings.ShowSidebar ? Visibility.Visible : Visibility.Collapsed;
		PropertiesColumn.Width = _settings.ShowProperties ? new GridLength(286) : new GridLength(0);
		PropertiesBorder.Visibility = _settings.ShowProperties ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnToggleSidebar(object sender, RoutedEventArgs e)
	{
		_settings.ShowSidebar = SidebarToggle.IsChecked == true;
		_settings.Save();
		ApplyPanelVisibility();
	}

	private void OnToggleProperties(object sender, RoutedEventArgs e)
	{
		_settings.ShowProperties = PropertiesToggle.IsChecked == true;
		_settings.Save();
		ApplyPanelVisibility();
	}

	private void OnFullscreen(object sender, RoutedEventArgs e) => ToggleFullscreen();

	private void ToggleFullscreen()
	{
		// Ribbon visibility is the only fullscreen flag. Leaving fullscreen shows the ribbon again
		// but keeps the window maximized.
		bool goingFull = Ribbon.Visibility == Visibility.Visible;
		Ribbon.Visibility = goingFull ? Visibility.Collapsed : Visibility.Visible;
		if (goingFull) WindowState = WindowState.Maximized;
		SetStatus(goingFull ? "Vollbild · F11 zum Beenden" : "");
	}

	private void OnCanvasDark(object sender, RoutedEventArgs e) => ApplyCanvasTheme(false);
	private void OnCanvasLight(object sender, RoutedEventArgs e) => ApplyCanvasTheme(true);

	private void ApplyCanvasTheme(bool light)
	{
		_settings.LightCanvas = light;
		_settings.Save();
		CanvasDarkToggle.IsChecked = !light;
		CanvasLightToggle.IsChecked = light;
		if (light)
		{
			// The light canvas uses a fixed color. The dark canvas uses the theme resource, so it
			// follows Dark or Neon.
			CanvasHost.Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xE3, 0xEC));
		}
		else
		{
			// wieder normaler Hintergrund: die theme-abhängige Ressource (Dark ↔ Neon)
			CanvasHost.Background = (Brush)FindResource("CanvasBrush");
		}
	}

	private void OnCloseWarning(object sender, RoutedEventArgs e) => WarningBar.Visibility = Visibility.Collapsed;

	// ------------------------------------------------------------------
	//  Tastenkürzel
	// ------------------------------------------------------------------

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		base.OnPreviewKeyDown(e);
		// Keys that a handler has already marked handled are left alone.
		if (e.Handled) return;

		// With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`.
		Key key = e.Key == Key.System ? e.SystemKey : e.Key;
		ModifierKeys mods = Keyboard.Modifiers;
		bool ctrl = mods.HasFlag(ModifierKeys.Control);
		bool shift = mods.HasFlag(ModifierKeys.Shift);
		// Text-like controls keep their own Ctrl+Z/Y and plain letter keys.
		bool inTextbox = Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox;

		if (ctrl)
		{
			switch (key)
			{
				// These Ctrl shortcuts fire even while a text box has focus.
				case Key.O: OnOpen(this, e); e.Handled = true; return;
				case Key.S:
					if (shift) SaveDocument(forceSaveAs: true); else SaveDocument();
					e.Handled = true; return;
				case Key.P: OnPrint(this, e); e.Handled = true; return;
				case Key.N: OnNew(this, e); e.Handled = true; return;
				case Key.F: OnShowSearch(this, e); e.Handled = true; return;
				case Key.OemPlus: case Key.Add: Viewer.ZoomIn(); e.Handled = true; return;
				case Key.OemMinus: case Key.Subtract: Viewer.ZoomOut(); e.Handled = true; return;
				case Key.D0: case Key.NumPad0: Viewer.SetZoomMode(ZoomMode.FitPage); e.Handled = true; return;
				case Key.D1: case Key.NumPad1: Viewer.SetZoom(1); e.Handled = true; return;
				case Key.D2: case Key.NumPad2: Viewer.SetZoomMode(ZoomMode.FitWidth); e.Handled = true; return;
			}
			// Undo and redo skip text fields, so the control's native text undo works there.
			if (!inTextbox)
			{
				if (key == Key.Z) { Undo(); e.Handled = true; return; }
				if (key == Key.Y) { Redo(); e.Handled = true; return; }
			}
		}

		// F3 and F11 are checked for any modifiers, including Ctrl, because the Ctrl block above
		// only returns on a match.
		switch (key)
		{
			case Key.F3: if (shift) OnSearchPrev(this, e); else OnSearchNext(this, e); e.Handled = true; return;
			case Key.F11: ToggleFullscreen(); e.Handled = true; return;
		}

		// Seitennavigation und Werkzeugwechsel nur, wenn gerade kein Textfeld aktiv ist
		if (inTextbox || ctrl || mods.HasFlag(ModifierKeys.Alt) || _session == null) return;

		// Reached only with no Ctrl or Alt, no text field focused, and a document open. Shift
		// still counts, so Shift+V also selects the tool.
		switch (key)
		{
			// Bild↑/↓ blättern nur, wenn der Ansichtsbereich nicht selbst den Fokus hat
			case Key.PageDown:
				// When the viewer has focus, the key stays unhandled so the viewer can scroll
				// itself.
				if (!Viewer.IsKeyboardFocusWithin) { OnNextPage(this, e); e.Handled = true; }
				break;
			case Key.PageUp:
				if (!Viewer.IsKeyboardFocusWithin) { OnPrevPage(this, e); e.Handled = true; }
				break;
			case Key.V: Viewer.Tool = ToolMode.Select; e.Handled = true; break;
			case Key.H: Viewer.Tool = ToolMode.Hand; e.Handled = true; break;
			case Key.T: Viewer.Tool = ToolMode.AddText; e.Handled = true; break;
		}
	}

	// ------------------------------------------------------------------
	//  Fenster
	// ------------------------------------------------------------------

	private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
	private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

	protected override void OnClosing(CancelEventArgs e)
	{
		// Cancelling keeps the window open; placement is saved only when closing proceeds.
		if (!ConfirmDiscard())
		{
			e.Cancel = true;
			return;
		}
		SaveWindowPlacement();
		base.OnClosing(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		// The viewer is detached from the session before the session is disposed, and the render
		// queue is disposed last.
		Viewer.Session = null;
		_session?.Dispose();
		Viewer.Queue.Dispose();
	}

	/// <summary>Stellt die letzte Fenstergröße wieder her, achtet aber auf den sichtbaren Bereich.</summary>
	private void RestoreWindowPlacement()
	{
		// NaN means no position was ever stored, so the default startup location is kept.
		if (!double.IsNaN(_settings.WindowLeft) && !double.IsNaN(_settings.WindowTop))
		{
			double vLeft = SystemParameters.VirtualScreenLeft;
			double vTop = SystemParameters.VirtualScreenTop;
			// nur wiederherstellen, wenn die Position noch auf einem vorhandenen Monitor liegt
			if (_settings.WindowLeft >= vLeft - 50 && _settings.WindowTop >= vTop - 50
				&& _settings.WindowLeft < vLeft + SystemParameters.VirtualScreenWidth - 100
				&& _settings.WindowTop < vTop + SystemParameters.VirtualScreenHeight - 100)
			{
				// The saved position may lie up to 50 px left of or above the virtual screen, and
				// must sit at least 100 px inside its right and bottom edges. On a 1920 px wide
				// screen, Left = -40 is accepted and Left = 1850 is rejected.
				WindowStartupLocation = WindowStartupLocation.Manual;
				Left = _settings.WindowLeft;
				Top = _settings.WindowTop;
			}
		}
		// A stored size is never allowed below the window's minimum.
		Width = Math.Max(MinWidth, _settings.WindowWidth);
		Height = Math.Max(MinHeight, _settings.WindowHeight);
		if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
	}

	private void SaveWindowPlacement()
	{
		// When maximized or minimized, `RestoreBounds` holds the normal-state rectangle, so that
		// size is stored instead of the maximized one.
		Rect bounds = WindowState == WindowState.Normal
			? new Rect(Left, Top, Width, Height)
			: RestoreBounds;
		_settings.WindowLeft = bounds.Left;
		_settings.WindowTop = bounds.Top;
		_settings.WindowWidth = bounds.Width;
		_settings.WindowHeight = bounds.Height;
		_settings.WindowMaximized = WindowState == WindowState.Maximized;
		_settings.Save();
	}

	/// <summary>Sorgt dafür, dass eine maximierte Borderless-Window mit WindowChrome den Taskleisten-Bereich nicht überdeckt.</summary>
	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		// The hook sees every window message; only WM_GETMINMAXINFO is changed.
		HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
	}

	/// <summary>
	/// Win32 message sent to ask for a window's maximized size and position.
	/// </summary>
	private const int WM_GETMINMAXINFO = 0x0024;
	/// <summary>
	/// Makes `MonitorFromWindow` return the nearest monitor instead of none.
	/// </summary>
	private const int MONITOR_DEFAULTTONEAREST = 2;

	private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		if (msg == WM_GETMINMAXINFO)
		{
			// The struct is copied out of `lParam`, changed, and written back below; only the
			// written-back copy affects Windows.
			var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
			nint monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
			if (monitor != IntPtr.Zero)
			{
				var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
				if (GetMonitorInfo(monitor, ref info))
				{
					RECT work = info.rcWork;
					RECT bounds = info.rcMonitor;
					// The maximized position is relative to the monitor's origin. With a 48 px
					// taskbar on the left, work.left = 48 and bounds.left = 0 give x = 48, and the
					// size becomes the work-area size.
					mmi.ptMaxPosition.x = Math.Abs(work.left - bounds.left);
					mmi.ptMaxPosition.y = Math.Abs(work.top - bounds.top);
					mmi.ptMaxSize.x = Math.Abs(work.right - work.left);
					mmi.ptMaxSize.y = Math.Abs(work.bottom - work.top);
					Marshal.StructureToPtr(mmi, lParam, true);
				}
			}
		}
		// `handled` stays false, so WPF and Windows still process the message, using the adjusted
		// values.
		return IntPtr.Zero;
	}

	// ------------------------------------------------------------------
	//  Hilfsfunktionen
	// ------------------------------------------------------------------

	private bool RunWithErrors(string what, System.Action action)
	{
		try
		{
			action();
			return true;
		}
		catch (System.Exception ex)
		{
			// I/O and access errors get a fixed hint about a locked or read-only file; any other
			// error shows its own message.
			string detail = ex is System.IO.IOException || ex is System.UnauthorizedAccessException
				? "Die Datei ist vermutlich in einem anderen Programm geöffnet oder schreibgeschützt."
				: ex.Message;
			ShowError($"{what} ist fehlgeschlagen.\n\n{detail}");
			// Callers can read the result; `CreateFromImages` ignores it.
			return false;
		}
	}

	private void ShowError(string message)
		=> MessageDialog.Show(this, "SymeVel", message, MessageBoxButton.OK, DialogIcon.Warning);

	/// <summary>
	/// Only an explicit Yes counts as consent; any other dialog result is treated as No.
	/// </summary>
	private bool Confirm(string title, string message)
		=> MessageDialog.Show(this, title, message, MessageBoxButton.YesNo, DialogIcon.Question) == MessageBoxResult.Yes;
}
