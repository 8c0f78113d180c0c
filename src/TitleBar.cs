using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;

namespace Jalradex;

/// <summary>
/// The thin chrome the window gets in place of the native title bar: brand mark, caption buttons.
/// Drawn by us because the frame is removed.
/// </summary>
sealed class TitleBar : Panel
{
	internal const int BarHeight = 40;
	const int ButtonWidth = 42;

	const int WM_NCLBUTTONDOWN = 0xA1;
	const int HTCAPTION = 2;
	const int HTTOP = 12;
	const int TopGrip = 4;

	[DllImport("user32.dll")] static extern bool ReleaseCapture();
	[DllImport("user32.dll")] static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

	/// <summary>The screen's DPI, read once: Mono's Windows Forms has no Control.DeviceDpi.</summary>
	static new readonly int DeviceDpi = (int)Graphics.FromHwnd(IntPtr.Zero).DpiX;

	/// <summary>Sizes given at 96 DPI, scaled to the control's current DPI.</summary>
	int Scaled(int atNinetySix) => (int)Math.Round(atNinetySix * DeviceDpi / 96.0);

	/// <summary>
	/// Read once, so a change to the Windows theme while the window is open does not recolour the
	/// bar.
	/// </summary>
	readonly bool _dark = IsSystemDark();
	Color Bar => _dark ? Color.FromArgb(15, 23, 42) : Color.FromArgb(255, 255, 255);
	Color Ink => _dark ? Color.FromArgb(226, 232, 240) : Color.FromArgb(51, 65, 85);
	Color Edge => _dark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(216, 223, 232);
	Color Hover => _dark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(226, 232, 240);
	Color Muted => _dark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(100, 116, 139);
	static Color Accent => Color.FromArgb(46, 147, 199);

	readonly Form _form;
	readonly CaptionButton _maximise;
	readonly CaptionButton _settings;
	PictureBox _mark;
	Label _title;

	internal event Action RefreshRequested;
	internal event Action HomeRequested;

	internal TitleBar(Form form, Icon icon)
	{
		_form = form;
		Dock = DockStyle.Top;
		// At 144 DPI this is 40 * 144 / 96 = 60 pixels.
		Height = Scaled(BarHeight);
		// Solid bar, so the line has to be painted or the page meets the bar with no seam at all.
		Padding = new Padding(0, 0, 0, 1);
		BackColor = Bar;
		DoubleBuffered = true;

		// Added right to left, because with dock Right each new button lands to the left of the last.
		Add("\uE8BB", () => _form.Close(), isClose: true);
		_maximise = Add("\uE922", ToggleMaximise);
		Add("\uE921", () => _form.WindowState = FormWindowState.Minimized);
		AddSeparator();
		Add("\uE72C", () => RefreshRequested?.Invoke(), tooltip: "Refresh", app: true, glyphSize: 9f);
		Add("\uE80F", () => HomeRequested?.Invoke(), tooltip: "Home", app: true, glyphSize: 9f);
		_settings = Add("\uE713", ShowSettings, tooltip: "Settings", app: true);

		// The mark is drawn from a large frame of the icon, scaled down in high quality.
		if (icon is not null)
		{
			// Math.Round rounds halves to even, so at 120 DPI 18 * 1.25 = 22.5 gives 22.
			int px = Scaled(18);
			Bitmap mark = new(px, px);
			using (Graphics g = Graphics.FromImage(mark))
			using (Icon large = new(icon, 64, 64))
			using (Bitmap source = large.ToBitmap())
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
				g.DrawImage(source, new Rectangle(0, 0, px, px));
			}
			_mark = new PictureBox
			{
				Image = mark,
				SizeMode = PictureBoxSizeMode.AutoSize,
				Location = new Point(Scaled(12), (Scaled(BarHeight) - px) / 2),
				Anchor = AnchorStyles.Top | AnchorStyles.Left,
				BackColor = Bar,
			};
			Controls.Add(_mark);
		}

		_title = new Label
		{
			Text = "Jalradex",
			Font = new Font("Segoe UI", 9f),
			ForeColor = Ink,
			BackColor = Bar,
			AutoSize = true,
			Anchor = AnchorStyles.Top | AnchorStyles.Left,
		};
		Controls.Add(_title);

		MouseDown += StartDrag;
		// North-South resize at the top edge, which no longer has a native frame to do it.
		MouseMove += (_, e) => Cursor = e.Y <= Scaled(TopGrip) ? Cursors.SizeNS : Cursors.Default;
		DoubleClick += (_, _) => ToggleMaximise();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using Pen line = new(Edge);
		// Drawn on the row the bottom padding keeps free, so the docked buttons stop above it.
		e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
	}

	protected override void ScaleControl(System.Drawing.SizeF factor, System.Windows.Forms.BoundsSpecified specified)
	{
		base.ScaleControl(factor, specified);
		// Re-derived from DeviceDpi rather than the scale factor, so the bar is always BarHeight
		// at 96 DPI.
		Height = Scaled(BarHeight);
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		int x = Scaled(12);
		// Setting Height and Dock in the constructor triggers layout before the mark and title
		// exist, hence the null checks.
		if (_mark is not null)
		{
			// Runs after base layout, so both are centred in the height the docked buttons leave.
			_mark.Location = new Point(x, (Height - _mark.Height) / 2);
			x += _mark.Width + Scaled(8);
		}
		if (_title is not null)
			_title.Location = new Point(x, (Height - _title.Height) / 2);
	}

	CaptionButton Add(
		string glyph, Action onClick, bool isClose = false,
		string tooltip = null, bool app = false, float? glyphSize = null)
	{
		// App buttons take the accent colour and a width of 46 against 42 for the window buttons.
		CaptionButton b = new(glyph, isClose, app ? Accent : Ink, Hover, Bar, app, glyphSize)
		{
			Dock = DockStyle.Right,
			Width = Scaled(app ? 46 : ButtonWidth),
		};
		b.Click += (_, _) => onClick();
		if (tooltip is not null)
			new ToolTip().SetToolTip(b, tooltip);
		Controls.Add(b);
		// The front of the z-order docks last, so each new button lands left of those added before
		// it.
		b.BringToFront();
		return b;
	}

	/// <summary>A low key divider between the native controls and the app's own.</summary>
	void AddSeparator()
	{
		Separator s = new Separator(Edge, Bar) { Dock = DockStyle.Right, Width = Scaled(24) };
		Controls.Add(s);
		// BringToFront, or the caption buttons laid after this would dock past it.
		s.BringToFront();
	}

	sealed class Separator : Control
	{
		readonly Color _line;
		readonly Color _back;

		internal Separator(Color line, Color back)
		{
			_line = line;
			_back = back;
			SetStyle(
				ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw,
				true);
			// Disabled, so the divider takes no input.
			Enabled = false;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(_back);
			// The inset is never less than 2 pixels; at a height of 39 it is 9, so the line runs
			// from 9 to 30.
			int inset = Math.Max(2, Height / 4);
			using Pen pen = new(_line);
			e.Graphics.DrawLine(pen, Width / 2, inset, Width / 2, Height - inset);
		}
	}

	/// <summary>Opens the settings popup under the settings button, in the bar's colours.</summary>
	void ShowSettings()
	{
		SettingsPopup popup = new(_dark, Bar, Ink, Muted, Edge, Hover);
		popup.ShowUnder(_settings);
	}

	/// <summary>Drag from anywhere on the bar; from the very top edge, resize the window instead
	/// unless it is maximised.</summary>
	void StartDrag(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left)
			return;

		// When maximised the top edge falls through to an ordinary caption drag.
		if (e.Y <= Scaled(TopGrip) && _form.WindowState != FormWindowState.Maximized)
		{
			// The control holds mouse capture from the press; it has to be released or the window
			// cannot start its own move or resize loop.
			ReleaseCapture();
			// Posing as a click on the top frame hands the resize to Windows, which runs it until
			// the button is let go.
			SendMessage(_form.Handle, WM_NCLBUTTONDOWN, HTTOP, 0);
			return;
		}

		ReleaseCapture();
		SendMessage(_form.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
	}

	void ToggleMaximise()
	{
		_form.WindowState = _form.WindowState == FormWindowState.Maximized
			? FormWindowState.Normal
			: FormWindowState.Maximized;
		SyncMaximiseGlyph();
	}

	internal void SyncMaximiseGlyph()
	{
		_maximise.Glyph = _form.WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922";
	}

	// A caption button drawn with a Segoe MDL2 glyph centred in it; close takes red on hover.
	sealed class CaptionButton : Control
	{
		readonly bool _isClose;
		readonly bool _app;
		readonly Color _ink;
		readonly Color _hover;
		readonly Color _back;
		bool _hot;
		string _glyph;

		internal CaptionButton(
			string glyph, bool isClose, Color ink, Color hover, Color back,
			bool app = false, float? glyphSize = null)
		{
			_isClose = isClose;
			_ink = ink;
			_hover = hover;
			_back = back;
			_glyph = glyph;
			_app = app;
			SetStyle(
				ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw,
				true);
			Font = new Font("Segoe MDL2 Assets", glyphSize ?? (app ? 10f : 8f));
		}

		internal string Glyph
		{
			get => _glyph;
			set { _glyph = value; Invalidate(); }
		}

		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			e.Graphics.Clear(_back);

			// Only the close button swaps its ink, white on the red hover fill.
			Color ink = _hot && _isClose ? Color.White : _ink;
			if (_hot)
			{
				using SolidBrush fill = new(_isClose ? Color.FromArgb(196, 43, 28) : _hover);
				e.Graphics.FillRectangle(fill, ClientRectangle);
			}

			TextRenderer.DrawText(
				e.Graphics, Glyph, Font, ClientRectangle, ink,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}

	/// <summary>Whether Windows is set to dark mode for apps; light when the setting cannot be read.</summary>
	internal static bool IsSystemDark()
	{
		try
		{
			using RegistryKey key = Registry.CurrentUser.OpenSubKey(
				@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
			// Dark only when the value is the integer 0; a missing key, a missing value or another
			// type gives light.
			return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
		}
		catch
		{
			return false;
		}
	}
}
