/*
 * Checks for an update at most once a day, shows any offer in a banner docked at the top, and
 * draws that banner's round icons. UpdateCheckController serialises checks through a lock-guarded
 * generation counter. A new check, Cancel or Dispose advances the counter, so a check still in
 * flight finds it superseded and disposes its result. The banner owns the UpdateOffer it shows.
 * That offer is disposed on dismiss, on replacement or with the banner, or it is handed to a
 * DownloadRequested handler, which then owns it. UpdateGlyph paints the filled circles with an
 * arrow or a cross used for the banner's icon and its dismiss control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRABETRO.Runtime;

internal sealed class UpdateCheckController : IDisposable
{
    /// <summary>
    /// Minimum gap between fetches, measured from the time written to the stamp file.
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromHours(24);
    private readonly string applicationDirectory;
    private readonly string stampPath;
    private readonly string downloadRoot;
    private readonly Action<string> log;
    /// <summary>
    /// Guards cancellation, generation and disposed, which CheckAsync, Cancel and Dispose can touch
    /// from different threads.
    /// </summary>
    private readonly object gate = new object();
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Each check captures this value as its owner, and any later mismatch means the check was
    /// cancelled or replaced.
    /// </summary>
    private int generation;
    private bool disposed;

    internal UpdateCheckController(string applicationDirectory, string dataDirectory, Action<string> logger)
    {
        this.applicationDirectory = applicationDirectory;
        stampPath = Path.Combine(dataDirectory, "Update", "last-check-utc.txt");
        downloadRoot = Path.Combine(dataDirectory, "Update", "Authenticated");
        log = logger;
    }

    /// <summary>
    /// Returns null if the controller is disposed, no channel loads, the check is not yet due, the
    /// stamp cannot be written, or the fetch is cancelled, fails or is superseded; the caller owns
    /// any offer returned.
    /// </summary>
    internal async Task<UpdateOffer> CheckAsync()
    {
        int owner;
        CancellationToken token;
        lock (gate)
        {
            if (disposed) return null;
            // Cancelling first advances generation before owner is read, so an earlier check still
            // awaiting its fetch now sees owner != generation.
            CancelOwned();
            cancellation = new CancellationTokenSource();
            owner = generation;
            token = cancellation.Token;
        }
        UpdateChannel channel;
        if (!UpdateChannel.TryLoad(applicationDirectory, out channel)) return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The stamp is written before fetching, so a failed fetch still counts toward the 24-hour
        // throttle, and when the stamp cannot be written nothing is fetched.
        if (!IsDue(now) || !StampBeforeFetch(now, owner, token)) return null;
        UpdateOffer offer = null;
        try
        {
            offer = await UpdateFeed.FetchAsync(channel, downloadRoot, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return null; }
        catch (WebException exception)
        {
            if (!token.IsCancellationRequested && log != null)
                log("update notification unavailable: " + exception.Status);
            return null;
        }
        catch (IOException exception)
        {
            if (!token.IsCancellationRequested && log != null)
                log("update notification unavailable: " + exception.GetType().Name);
            return null;
        }
        catch (UnauthorizedAccessException exception)
        {
            if (!token.IsCancellationRequested && log != null)
                log("update notification unavailable: " + exception.GetType().Name);
            return null;
        }
        bool stale;
        // Checked again after the await, because Cancel, Dispose or a newer check may have run
        // during the fetch; a stale offer is disposed here, since no caller will receive it.
        lock (gate) stale = disposed || owner != generation || token.IsCancellationRequested;
        if (stale)
        {
            if (offer != null) offer.Dispose();
            return null;
        }
        return offer;
    }

    private bool IsDue(DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(stampPath)) return true;
            string text = File.ReadAllText(stampPath, System.Text.Encoding.UTF8).Trim();
            DateTimeOffset last;
            // A stamp that does not parse as round-trip "o" text, or lies more than 5 minutes in
            // the future, makes the check due so a bad clock or file cannot block checks forever.
            if (!DateTimeOffset.TryParseExact(text, "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out last) || last > now.AddMinutes(5D)) return true;
            // With a stamp 20 hours old this gives false; at 30 hours it gives true.
            return now - last >= MinimumInterval;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    private bool StampBeforeFetch(DateTimeOffset now, int owner, CancellationToken token)
    {
        lock (gate)
        {
            // A superseded or cancelled check stops here without touching the stamp file.
            if (disposed || owner != generation || token.IsCancellationRequested) return false;
        }
        string temporary = null;
        try
        {
            string directory = Path.GetDirectoryName(stampPath);
            Directory.CreateDirectory(directory);
            // A unique temporary name keeps concurrent writers from overwriting each other's
            // partial files before the swap into place.
            temporary = stampPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, now.ToString("o", CultureInfo.InvariantCulture),
                new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first stamp is moved in instead.
            if (File.Exists(stampPath)) File.Replace(temporary, stampPath, null);
            else File.Move(temporary, stampPath);
            return true;
        }
        catch (IOException exception)
        {
            if (log != null) log("update notification throttle unavailable: " + exception.GetType().Name);
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            if (log != null) log("update notification throttle unavailable: " + exception.GetType().Name);
            return false;
        }
        finally
        {
            // After a successful swap the temporary file is gone, and deleting a missing file does
            // not throw; after a failed write this removes the leftover.
            if (temporary != null)
            {
                try { File.Delete(temporary); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Invalidates the current check, if any, without disposing the controller, so CheckAsync may
    /// be called again.
    /// </summary>
    internal void Cancel()
    {
        lock (gate) CancelOwned();
    }

    private void CancelOwned()
    {
        // Advanced even when no source exists, so each call still invalidates any captured owner.
        generation++;
        if (cancellation == null) return;
        // Signals the token held by the running fetch, then releases the source; the next
        // CheckAsync creates a fresh one.
        cancellation.Cancel();
        cancellation.Dispose();
        cancellation = null;
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeat calls do nothing; afterwards CheckAsync returns null immediately.
            if (disposed) return;
            disposed = true;
            CancelOwned();
        }
    }
}

internal sealed class UpdateBanner : UserControl
{
    /// <summary>
    /// Shared by the dismiss tooltip and its accessible description, so both say the same thing.
    /// </summary>
    internal const string DismissHelp = "Dismiss — you'll be reminded on a later launch";
    /// <summary>
    /// A handler takes ownership of the offer in its event args; with no handler attached the
    /// banner disposes the offer itself.
    /// </summary>
    internal event EventHandler<UpdateOfferEventArgs> DownloadRequested;
    private readonly UpdateGlyph icon = new UpdateGlyph(UpdateGlyph.Kind.Download);
    private readonly Label message = new Label();
    private readonly Label notes = new Label();
    private readonly Button download = new Button();
    private readonly UpdateGlyph dismiss = new UpdateGlyph(UpdateGlyph.Kind.Dismiss);
    private readonly ToolTip tips = new ToolTip();
    private readonly Font messageFont = new Font("Segoe UI Semibold", 9F,
        FontStyle.Regular, GraphicsUnit.Point);
    private readonly Font notesFont = new Font("Segoe UI", 7.5F,
        FontStyle.Regular, GraphicsUnit.Point);
    private readonly Font downloadFont = new Font("Segoe UI Semibold", 9F,
        FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>
    /// The offer currently shown, owned by the banner until dismissed, replaced, handed to
    /// DownloadRequested or disposed with the banner.
    /// </summary>
    private UpdateOffer offer;
    /// <summary>
    /// Colour of the one-pixel bottom line drawn in OnPaint; SetTheme overwrites this starting
    /// value during construction.
    /// </summary>
    private Color divider = Color.FromArgb(40, 255, 255, 255);

    internal UpdateBanner()
    {
        Name = "DRABETROUpdateBanner";
        AccessibleName = "DRABETRO update notification";
        AccessibleDescription = "A newer signed DRABETRO Windows release is available.";
        AccessibleRole = AccessibleRole.Pane;
        Dock = DockStyle.Top;
        Height = 42;
        MinimumSize = new Size(0, 42);
        Padding = new Padding(14, 8, 14, 8);
        TabStop = false;
        // Stays hidden until ShowOffer supplies an offer.
        Visible = false;

        TableLayoutPanel row = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = Padding.Empty
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Only the notes column takes the leftover width, so long notes are cut with an ellipsis
        // while the icon, version, button and dismiss keep their natural size.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        icon.Anchor = AnchorStyles.None;
        icon.Margin = new Padding(0, 0, 10, 0);
        icon.AccessibleRole = AccessibleRole.Graphic;
        icon.AccessibleName = "Update available";
        message.AutoSize = true;
        message.Anchor = AnchorStyles.Left;
        message.Font = messageFont;
        message.Margin = new Padding(0, 0, 10, 0);
        message.UseMnemonic = false;
        message.AccessibleName = "Available DRABETRO version";
        message.AccessibleRole = AccessibleRole.StaticText;
        notes.AutoSize = false;
        notes.Dock = DockStyle.Fill;
        notes.TextAlign = ContentAlignment.MiddleLeft;
        notes.AutoEllipsis = true;
        notes.Font = notesFont;
        notes.UseMnemonic = false;
        notes.Margin = new Padding(0, 0, 10, 0);
        notes.AccessibleName = "Update notes";
        notes.AccessibleRole = AccessibleRole.StaticText;
        download.Text = "Download & Install";
        // With mnemonics off the "&" in the caption is drawn literally instead of underlining the
        // next letter.
        download.UseMnemonic = false;
        download.AutoSize = true;
        download.Anchor = AnchorStyles.None;
        download.Font = downloadFont;
        download.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        download.Padding = new Padding(8, 1, 8, 1);
        download.Margin = new Padding(0, 0, 10, 0);
        download.FlatStyle = FlatStyle.Flat;
        download.FlatAppearance.BorderSize = 0;
        download.Cursor = Cursors.Hand;
        // The rounded clip is rebuilt for each new size, and the old Region is disposed only after
        // it is replaced; at zero size RoundedRegion returns null, which clears the clip.
        download.Resize += delegate {
            Region previous = download.Region;
            download.Region = RoundedRegion(download.ClientSize, 5);
            if (previous != null) previous.Dispose();
        };
        download.AccessibleName = "Download and install the authenticated DRABETRO update";
        download.AccessibleDescription =
            "Download, authenticate, and install the exact signed DRABETRO Windows package.";
        dismiss.Anchor = AnchorStyles.None;
        dismiss.Margin = Padding.Empty;
        dismiss.TabStop = true;
        dismiss.Cursor = Cursors.Hand;
        dismiss.AccessibleName = "Dismiss update notification";
        dismiss.AccessibleDescription = DismissHelp;
        dismiss.AccessibleRole = AccessibleRole.PushButton;
        tips.SetToolTip(dismiss, DismissHelp);
        row.Controls.Add(icon, 0, 0);
        row.Controls.Add(message, 1, 0);
        row.Controls.Add(notes, 2, 0);
        row.Controls.Add(download, 3, 0);
        row.Controls.Add(dismiss, 4, 0);
        Controls.Add(row);
        // The offer is taken out of the field before the event is raised, so a second click or a
        // later HideOffer cannot dispose an offer the handler now owns.
        download.Click += delegate {
            UpdateOffer selected = offer;
            if (selected == null) return;
            offer = null;
            Visible = false;
            EventHandler<UpdateOfferEventArgs> handler = DownloadRequested;
            if (handler != null) handler(this, new UpdateOfferEventArgs(selected));
            else selected.Dispose();
        };
        dismiss.Click += delegate { HideOffer(); };
        // Starts with the dark palette until a caller switches it.
        SetTheme(true);
    }

    /// <summary>
    /// Null is ignored, and showing the same offer again keeps it, while a different incoming offer
    /// causes the previous one to be disposed.
    /// </summary>
    internal void ShowOffer(UpdateOffer value)
    {
        if (value == null) return;
        if (offer != null && !object.ReferenceEquals(offer, value)) offer.Dispose();
        offer = value;
        message.Text = "DRABETRO " + value.Version + " is available.";
        message.AccessibleDescription = message.Text;
        notes.Text = value.Notes ?? "";
        // Empty or null notes hide the label; otherwise the tooltip carries the full text that the
        // ellipsis may cut.
        notes.Visible = !String.IsNullOrEmpty(value.Notes);
        notes.AccessibleDescription = notes.Text;
        if (notes.Visible) tips.SetToolTip(notes, notes.Text);
        else tips.SetToolTip(notes, null);
        AccessibleName = "DRABETRO update notification — version " + value.Version + " is available";
        Visible = true;
        BringToFront();
        // Accessibility clients are notified only once a window handle exists.
        if (IsHandleCreated)
        {
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            AccessibilityNotifyClients(AccessibleEvents.DescriptionChange, -1);
        }
    }

    /// <summary>
    /// The field is cleared before hiding and disposing, so no other path can dispose the same
    /// offer again.
    /// </summary>
    internal void HideOffer()
    {
        UpdateOffer previous = offer;
        offer = null;
        Visible = false;
        if (previous != null) previous.Dispose();
    }

    /// <summary>
    /// The corner diameter is clamped to the shorter side, so radius 5 on a 24-pixel-high button
    /// gives diameter 10, but on an 8-pixel-high one gives 8; the four arcs run clockwise from the
    /// top-left corner.
    /// </summary>
    private static Region RoundedRegion(Size size, int radius)
    {
        if (size.Width <= 0 || size.Height <= 0) return null;
        int diameter = Math.Min(radius * 2, Math.Min(size.Width, size.Height));
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(size.Width - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(size.Width - diameter, size.Height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, size.Height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return new Region(path);
        }
    }

    internal void SetTheme(bool dark)
    {
        Color background = dark ? Color.FromArgb(44, 44, 46) : Color.FromArgb(246, 246, 248);
        Color primary = dark ? Color.FromArgb(245, 245, 248) : Color.FromArgb(28, 28, 30);
        Color secondary = dark ? Color.FromArgb(152, 152, 159) : Color.FromArgb(110, 110, 115);
        Color accent = dark ? Color.FromArgb(0, 145, 255) : Color.FromArgb(0, 122, 255);
        divider = dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0);
        BackColor = background;
        message.BackColor = background; message.ForeColor = primary;
        notes.BackColor = background; notes.ForeColor = secondary;
        icon.BackColor = background; icon.GlyphColor = accent;
        dismiss.BackColor = background; dismiss.GlyphColor = secondary;
        download.BackColor = accent; download.ForeColor = Color.White;
        // Hover lightens the accent by 15% and pressing darkens it by 10%.
        download.FlatAppearance.MouseOverBackColor = ControlPaint.Light(accent, 0.15F);
        download.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(accent, 0.10F);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen pen = new Pen(divider))
            e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These objects were created by the banner, so it releases them.
            tips.Dispose(); messageFont.Dispose(); notesFont.Dispose(); downloadFont.Dispose();
            // A shown offer is owned, so it is disposed with the banner.
            if (offer != null) { offer.Dispose(); offer = null; }
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Paints a filled circle with strokes in the background colour, so the arrow or cross looks cut
/// out of the disc; only the dismiss kind takes focus, reacts to hover and answers keys.
/// </summary>
internal sealed class UpdateGlyph : Control
{
    internal enum Kind
    {
        Download,
        Dismiss
    }

    private readonly Kind kind;
    private bool hover;
    private Color glyph = Color.DodgerBlue;

    internal UpdateGlyph(Kind kind)
    {
        this.kind = kind;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(18, 18);
        TabStop = kind == Kind.Dismiss;
    }

    internal Color GlyphColor
    {
        get { return glyph; }
        set { glyph = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate(); base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate(); base.OnLostFocus(e);
    }

    /// <summary>
    /// Space or Enter on the dismiss glyph raises Click, giving keyboard users the same action as a
    /// mouse click.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (kind == Kind.Dismiss &&
            (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return))
        {
            OnClick(EventArgs.Empty); e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel is left free on each side: an 18 by 18 control gives diameter 16 with left and
        // top at 1.
        float diameter = Math.Min(Width, Height) - 2F;
        float left = (Width - diameter) / 2F;
        float top = (Height - diameter) / 2F;
        // Only the dismiss glyph lightens, by 30%, under the mouse.
        Color fill = kind == Kind.Dismiss && hover ? ControlPaint.Light(glyph, 0.30F) : glyph;
        using (SolidBrush brush = new SolidBrush(fill))
            g.FillEllipse(brush, left, top, diameter, diameter);
        // The stroke width scales with the disc but never drops below 1.6; diameter 16 gives 16/9,
        // about 1.78.
        using (Pen pen = new Pen(BackColor, Math.Max(1.6F, diameter / 9F)))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            float center = left + diameter / 2F;
            float middle = top + diameter / 2F;
            // The arm is 0.24 of the diameter, 3.84 for a 16-pixel disc, and sets the size of
            // every stroke below.
            float arm = diameter * 0.24F;
            if (kind == Kind.Download)
            {
                // A shaft runs from just above centre down to one arm below, and two slanted
                // strokes meet at its foot to form the arrowhead.
                g.DrawLine(pen, center, middle - arm * 1.15F, center, middle + arm);
                g.DrawLine(pen, center - arm * 0.85F, middle + arm * 0.15F, center, middle + arm);
                g.DrawLine(pen, center + arm * 0.85F, middle + arm * 0.15F, center, middle + arm);
            }
            else
            {
                // Two diagonals of equal arm length cross at the centre to form an X.
                g.DrawLine(pen, center - arm, middle - arm, center + arm, middle + arm);
                g.DrawLine(pen, center + arm, middle - arm, center - arm, middle + arm);
            }
        }
        // A focus rectangle shows keyboard focus, since this glyph draws no other focus cue.
        if (kind == Kind.Dismiss && Focused) ControlPaint.DrawFocusRectangle(g, ClientRectangle);
    }
}
