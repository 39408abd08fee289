/*
 * Builds the settings window from the embedded XAML in Oberflaeche, fills its controls from the
 * shared settings object, and wires every control so that a change writes into the settings, saves
 * them and reapplies the overlay at once through Uebernehmen. Anzeigen is the one place that
 * redraws status texts, button labels and enabled states from the settings, the overlay's state
 * and the game folder; it runs after each change and whenever the overlay raises ZustandGeaendert.
 * The laden flag keeps Uebernehmen from saving or applying until the constructor has finished
 * wiring. Plugin installation and map building run asynchronously: the plugin falls back to an
 * elevated copy of the program when access is denied, and the map is built on a background task
 * that reports progress to the window. Closing the window only hides it unless WirklichSchliessen
 * is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Ets2Overlay;

/// <summary>Einstellungen-Fenster (WPF, mit .NET dabei – keine extra Bibliothek nötig).</summary>
public class Hauptfenster
{
    /// <summary>
    /// Parsed from Oberflaeche in the constructor; F and every FindResource call resolve names and
    /// styles against this window.
    /// </summary>
    public readonly Window Fenster;

    /// <summary>
    /// Shared settings object; every handler writes into it before Uebernehmen saves it.
    /// </summary>
    private readonly Einstellungen einst;
    /// <summary>
    /// Overlay that receives EinstellungenAnwenden after each change and supplies the connection
    /// state, demo flag and loaded map shown by Anzeigen.
    /// </summary>
    private readonly Overlay overlay;
    /// <summary>
    /// Stays true until the end of the constructor; while it is true, Uebernehmen neither saves nor
    /// reapplies, so nothing during setup writes the settings file or touches the overlay.
    /// </summary>
    private bool laden = true;
    /// <summary>
    /// True while KarteErzeugen runs; Anzeigen then leaves the map text and map button alone, so
    /// refreshes triggered from elsewhere do not overwrite the progress messages or re-enable the
    /// button mid-build.
    /// </summary>
    private bool karteLaeuft;
    /// <summary>
    /// Only when this is true does the Closing handler let the window really close; otherwise
    /// closing just hides it.
    /// </summary>
    public bool WirklichSchliessen;

    /// <summary>
    /// Colour presets: each entry is a display name and one or more hex colours, where one colour
    /// gives a solid fill and several give a gradient, as previewed by VorschauPinsel.
    /// </summary>
    private static readonly (string Name, string[] Farben)[] Vorlagen =
    {
        ("Rot", new[] { "#E8262B" }),
        ("Blau", new[] { "#2B8CFF" }),
        ("Grün", new[] { "#2BD96B" }),
        ("Orange", new[] { "#FF8A1E" }),
        ("Lila", new[] { "#9B4DFF" }),
        ("Türkis", new[] { "#1EE0D0" }),
        ("Weiß", new[] { "#E8ECF2" }),
        ("Regenbogen", new[] { "#FF2B2B", "#FF9A1E", "#FFE31E", "#3DDC5A", "#1EA0FF", "#8A4DFF" }),
        ("Sonnenuntergang", new[] { "#FF2B6B", "#FF8A1E", "#FFD21E" }),
        ("Polizei", new[] { "#1E6BFF", "#FF2B2B" }),
        ("Neon", new[] { "#00FFD0", "#FF00C8" }),
        ("Eis", new[] { "#E8ECF2", "#5BC8FF", "#2B6BFF" }),
    };

    // Standardfarben für "+": kräftig durchwechselnde Töne
    private static readonly string[] Vorschlaege =
        { "#FF9A1E", "#FFE31E", "#3DDC5A", "#1EA0FF", "#8A4DFF", "#FF2B9A", "#1EE0D0", "#FFFFFF" };

    /// <summary>Findet ein Element anhand seines x:Name im Fenster.</summary>
    private T F<T>(string n) where T : class => (T)Fenster.FindName(n);

    /// <summary>
    /// The order matters: control values are set first, handlers are attached afterwards, and laden
    /// is cleared last, so the initial values never echo back into the settings.
    /// </summary>
    public Hauptfenster(Einstellungen einst, Overlay overlay)
    {
        this.einst = einst;
        this.overlay = overlay;

        // The window, its styles and all named controls come from the XAML string, so every name
        // passed to F or FindResource must exist in Oberflaeche.
        Fenster = (Window)XamlReader.Parse(Oberflaeche);
        // BitmapCacheOption.OnLoad reads the whole image when the frame is created, which is why
        // the resource stream can be disposed at the end of the using block.
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("symbol.ico")!)
            Fenster.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(s, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

        F<TextBlock>("Version").Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
        // Settings store size factors while the sliders work in percent, so 0.85 shows as 85; the
        // slider coerces the value into its XAML range, here 50 to 150.
        F<Slider>("GroesseOben").Value = einst.GroesseOben * 100;
        // Same percent mapping; this slider's range is 40 to 130.
        F<Slider>("GroesseUnten").Value = einst.GroesseUnten * 100;
        // Same percent mapping; opacity is limited to 30 to 100 percent by the slider.
        F<Slider>("Deckkraft").Value = einst.Deckkraft * 100;

        // Each Haken call sets the checkbox from the stored bool and then binds both check states
        // to the given setter.
        Haken("CLeiste", einst.Leiste, v => einst.Leiste = v);
        Haken("CLeisteUhr", einst.LeisteUhr, v => einst.LeisteUhr = v);
        Haken("CLeisteLkw", einst.LeisteLkw, v => einst.LeisteLkw = v);
        Haken("CLeisteFracht", einst.LeisteFracht, v => einst.LeisteFracht = v);
        Haken("CLeisteZiel", einst.LeisteZiel, v => einst.LeisteZiel = v);
        Haken("CLeisteZeit", einst.LeisteZeit, v => einst.LeisteZeit = v);
        Haken("CAuftrag", einst.Auftrag, v => einst.Auftrag = v);
        Haken("CCockpit", einst.Cockpit, v => einst.Cockpit = v);
        Haken("CLeuchten", einst.Kontrollleuchten, v => einst.Kontrollleuchten = v);
        Haken("CNavi", einst.Navi, v => einst.Navi = v);
        Haken("CMinimap", einst.Minimap, v => einst.Minimap = v);
        Haken("CBewegen", einst.FarbenBewegen, v => einst.FarbenBewegen = v);

        // Preset buttons are built once here, while FarbListeZeigen rebuilds the editable colour
        // list every time the colours change.
        VorlagenAufbauen();
        FarbListeZeigen();

        // Bildschirm-Auswahl
        var bs = F<ComboBox>("Bildschirm");
        // Index 0 is the main screen and index n is the (n-1)th name from Overlay.BildschirmNamen;
        // the settings store this combo index as is.
        bs.Items.Add("Hauptbildschirm");
        foreach (var n in Overlay.BildschirmNamen()) bs.Items.Add(n);
        // A stored index from a setup with more screens is clamped: with two listed screens
        // Items.Count is 3, so a stored 5 becomes 2 and a negative value becomes 0.
        bs.SelectedIndex = Math.Clamp(einst.Bildschirm, 0, bs.Items.Count - 1);
        // Attached after the initial selection so setting SelectedIndex above does not count as a
        // user change.
        bs.SelectionChanged += (_, _) => { einst.Bildschirm = bs.SelectedIndex; Uebernehmen(); };

        // Schieberegler
        foreach (var (name, setzen) in new (string, Action<double>)[]
        {
            ("GroesseOben", v => einst.GroesseOben = v),
            ("GroesseUnten", v => einst.GroesseUnten = v),
            ("Deckkraft", v => einst.Deckkraft = v),
        })
        {
            // Each entry pairs a slider name with the setter for its settings field.
            var sl = F<Slider>(name);
            // The value is rounded to whole percent before scaling back, so 87.6 is stored as
            // 0.88; every change while dragging saves and reapplies.
            sl.ValueChanged += (_, _) => { setzen(Math.Round(sl.Value) / 100); Uebernehmen(); };
        }

        // Same toggle that other callers reach through the public UmschaltenAnAus.
        F<Button>("AnAusKnopf").Click += (_, _) => UmschaltenAnAus();
        // Turning the test picture on while the overlay is off also switches the overlay on so the
        // demo is visible; turning it off leaves the overlay state unchanged.
        F<Button>("TestbildKnopf").Click += (_, _) => { overlay.Tele.Demo = !overlay.Tele.Demo; if (overlay.Tele.Demo && !einst.OverlayAn) UmschaltenAnAus(); Anzeigen(); };
        // The async handler returns to the UI thread after each await, so PluginEinbauen can show
        // message boxes and change buttons directly.
        F<Button>("PluginKnopf").Click += async (_, _) => await PluginEinbauen();
        F<Button>("OrdnerKnopf").Click += (_, _) => OrdnerWaehlen();
        // The map build is awaited so karteLaeuft and the progress bar are reset only after it
        // ends.
        F<Button>("KarteKnopf").Click += async (_, _) => await KarteErzeugen();
        // Opens the licence text in a modal window owned by this one.
        F<Button>("LizenzKnopf").Click += (_, _) => LizenzenZeigen();
        // Lets state changes inside the overlay refresh the status area without any user action.
        overlay.ZustandGeaendert += Anzeigen;

        // Cancelling the close keeps the window object alive, so Zeigen can show it again later.
        Fenster.Closing += (_, e) =>
        {
            if (WirklichSchliessen) return;   // Beenden über das Symbol unten rechts
            e.Cancel = true;                  // Fenster schließen = im Hintergrund weiterlaufen
            Fenster.Hide();
            // Hiding also ends the test picture, so the overlay goes back to live data while the
            // window is not visible; Anzeigen shows that when Zeigen brings the window back.
            if (overlay.Tele.Demo) { overlay.Tele.Demo = false; Anzeigen(); }
        };

        // Spielordner automatisch suchen, wenn noch keiner eingetragen ist.
        if (string.IsNullOrEmpty(einst.Spielordner) || !Spiel.IstSpielordner(einst.Spielordner))
        {
            // Searched only when no valid folder is stored; the result is saved at once, and
            // Anzeigen reports a missing game if the search found none.
            einst.Spielordner = Spiel.Finden();
            einst.Speichern();
        }

        // From here on, control changes are saved and applied.
        laden = false;
        // First full refresh, now that all handlers and the game folder are in place.
        Anzeigen();
    }

    /// <summary>Automatisches Anwenden beim Bedienen: speichert und übernimmt sofort.</summary>
    private void Uebernehmen()
    {
        // Guards every handler path during construction.
        if (laden) return;
        // Saving comes before applying, so the file matches what the overlay uses even if applying
        // fails.
        einst.Speichern();
        overlay.EinstellungenAnwenden();
        // Refresh so dependent labels and enabled states follow the new values.
        Anzeigen();
    }

    /// <summary>
    /// Sets IsChecked before attaching the handlers, so the initial value does not call the setter
    /// or Uebernehmen.
    /// </summary>
    private void Haken(string name, bool wert, Action<bool> setzen)
    {
        var cb = F<CheckBox>(name);
        cb.IsChecked = wert;
        cb.Checked += (_, _) => { setzen(true); Uebernehmen(); };
        cb.Unchecked += (_, _) => { setzen(false); Uebernehmen(); };
    }

    /// <summary>
    /// Flips the stored on/off state; switching off also ends the test picture so it cannot keep
    /// running on a hidden overlay.
    /// </summary>
    public void UmschaltenAnAus()
    {
        einst.OverlayAn = !einst.OverlayAn;
        if (!einst.OverlayAn) overlay.Tele.Demo = false;
        // Goes through Uebernehmen, so the new state is saved and applied immediately.
        Uebernehmen();
        Anzeigen();
    }

    /// <summary>Aktualisiert alle Anzeigen im Fenster (Status, Beschriftungen).</summary>
    public void Anzeigen()
    {
        // Button text and colour reflect einst.OverlayAn; the red used for "on" is the same accent
        // as in the XAML styles.
        var on = F<Button>("AnAusKnopf");
        on.Content = einst.OverlayAn ? "OVERLAY AN" : "OVERLAY AUS";
        on.Background = einst.OverlayAn
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x26, 0x2B))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2D, 0x35));
        // Label tells what the next click will do.
        F<Button>("TestbildKnopf").Content = overlay.Tele.Demo ? "Testbild beenden" : "Testbild zeigen";

        // Percent labels use the stored factors, so they show the rounded value that was actually
        // saved.
        F<TextBlock>("GroesseObenWert").Text = $"{einst.GroesseOben * 100:0} %";
        F<TextBlock>("GroesseUntenWert").Text = $"{einst.GroesseUnten * 100:0} %";
        F<TextBlock>("DeckkraftWert").Text = $"{einst.Deckkraft * 100:0} %";

        // Sub-options of the top bar are only editable while the bar itself is on; their own
        // values are kept while disabled.
        foreach (var n in new[] { "CLeisteUhr", "CLeisteLkw", "CLeisteFracht", "CLeisteZiel", "CLeisteZeit" })
            F<CheckBox>(n).IsEnabled = einst.Leiste;
        // Indicator lights depend on the cockpit panel, and the minimap depends on navigation, in
        // the same way.
        F<CheckBox>("CLeuchten").IsEnabled = einst.Cockpit;
        F<CheckBox>("CMinimap").IsEnabled = einst.Navi;

        // Status
        var punkt = F<System.Windows.Shapes.Ellipse>("StatusPunkt");
        var statusText = F<TextBlock>("StatusText");
        // Priority is test picture first, then connected, then waiting, so a running demo hides
        // the real connection state.
        if (overlay.Tele.Demo) { punkt.Fill = System.Windows.Media.Brushes.Orange; statusText.Text = "Testbild (erfundene Fahrt)"; }
        else if (overlay.Verbunden) { punkt.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x39, 0xE4, 0x6F)); statusText.Text = "Mit ETS2 verbunden"; }
        else { punkt.Fill = System.Windows.Media.Brushes.Gray; statusText.Text = "Warte auf ETS2 …"; }

        // The folder is checked again on each refresh, so a folder that disappears is reported as
        // missing.
        var hatSpiel = Spiel.IstSpielordner(einst.Spielordner);
        F<TextBlock>("OrdnerText").Text = hatSpiel ? "Spiel: " + einst.Spielordner : "ETS2 nicht gefunden – bitte Spielordner wählen";
        // Plugin presence is only checked when the folder is valid; otherwise it counts as
        // missing.
        var pluginDa = hatSpiel && Spiel.PluginDa(einst.Spielordner);
        F<TextBlock>("PluginText").Text = pluginDa
            ? "Telemetrie-Plugin ist eingebaut ✓"
            : "Telemetrie-Plugin fehlt – ohne Plugin bekommt das Overlay keine Daten.";
        var pl = F<Button>("PluginKnopf");
        pl.Content = pluginDa ? "Neu einbauen" : "Plugin einbauen";
        // The prominent red style is used while the plugin is missing, the quiet style once it is
        // installed.
        pl.Style = (Style)Fenster.FindResource(pluginDa ? "KnopfLeise" : "Knopf");
        // Without a valid game folder there is nowhere to install to, so the button is disabled;
        // this also re-enables it after PluginEinbauen.
        pl.IsEnabled = hatSpiel;

        // Skipped during a map build so progress text and the disabled button stay as
        // KarteErzeugen set them.
        if (!karteLaeuft)
        {
            var karte = overlay.Karte;
            // The creation value of the loaded map is shown as it comes, without formatting.
            F<TextBlock>("KarteText").Text = karte != null
                ? "Karte vorhanden (erstellt " + karte.erstellt + ")"
                : "Noch keine Karte – die Minimap zeigt nur deine Spur.";
            var kk = F<Button>("KarteKnopf");
            kk.Content = karte != null ? "Neu erzeugen" : "Karte erzeugen";
            kk.Style = (Style)Fenster.FindResource(karte != null ? "KnopfLeise" : "Knopf");
            // Re-enables the map button after a build, as long as a game folder is known.
            kk.IsEnabled = hatSpiel;
        }
    }

    /// <summary>
    /// Lets the user pick the game folder by hand and stores it only if it passes the same check
    /// used everywhere else.
    /// </summary>
    private void OrdnerWaehlen()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Ordner von Euro Truck Simulator 2 wählen (enthält base.scs)"
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as "no choice".
        if (dlg.ShowDialog(Fenster) != true) return;

        // A rejected folder leaves the stored setting untouched.
        if (!Spiel.IstSpielordner(dlg.FolderName))
        {
            MessageBox.Show(Fenster, "In diesem Ordner liegt kein ETS2 (base.scs fehlt).", "ETS2 Overlay");
            return;
        }
        einst.Spielordner = dlg.FolderName;
        // Saved directly rather than through Uebernehmen, since the overlay settings themselves
        // did not change.
        einst.Speichern();
        Anzeigen();
    }

    /// <summary>
    /// Installs the telemetry plugin into the game folder; on access denied it offers to rerun this
    /// program elevated with a command-line switch and waits for it.
    /// </summary>
    private async Task PluginEinbauen()
    {
        // Refuses while the game runs, because the game holds the plugin file locked and copying
        // over it would fail.
        if (ScsTelemetrie.SpielLaeuft())
        {
            MessageBox.Show(Fenster, "Bitte ETS2 zuerst schließen – solange das Spiel läuft, ist die Plugin-Datei gesperrt.", "ETS2 Overlay");
            return;
        }
        var knopf = F<Button>("PluginKnopf");
        // The button stays disabled with a loading label until Anzeigen at the end restores label,
        // style and enabled state.
        knopf.IsEnabled = false; knopf.Content = "Lade …";
        // The access-denied case is only recorded here so the elevation question is asked after
        // the try block has finished.
        var fehlerart = 0;  // 0 kein Fehler, 1 Adminrechte nötig
        try
        {
            // Any other failure is logged and shown with its message; the elevation path is taken
            // only for UnauthorizedAccessException.
            await Spiel.PluginEinbauen(einst.Spielordner);
            MessageBox.Show(Fenster,
                "Plugin eingebaut.\n\nBeim nächsten Start fragt ETS2 nach „erweiterten SDK-Funktionen“ – bitte mit OK bestätigen.", "ETS2 Overlay");
        }
        catch (UnauthorizedAccessException) { fehlerart = 1; }
        catch (Exception ex) { Protokoll.Fehler(ex); MessageBox.Show(Fenster, "Das Plugin konnte nicht eingebaut werden:\n" + ex.Message, "ETS2 Overlay"); }

        // Elevation is offered only after an access error and only if the user answers Yes.
        if (fehlerart == 1 && MessageBox.Show(Fenster,
                "Für den Spielordner braucht Windows Administratorrechte.\n\nJetzt mit Adminrechten einbauen?",
                "ETS2 Overlay", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            try
            {
                // Starts this same executable with the switch and the folder in quotes; the runas
                // verb asks Windows for administrator rights and needs UseShellExecute to be true.
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                    "--plugin-einbauen \"" + einst.Spielordner + "\"")
                { UseShellExecute = true, Verb = "runas" };
                var prozess = System.Diagnostics.Process.Start(start)!;
                // Awaits the elevated process without blocking the window; a non-zero exit code is
                // treated as failure.
                await prozess.WaitForExitAsync();
                if (prozess.ExitCode != 0) MessageBox.Show(Fenster, "Das Einbauen hat nicht geklappt.", "ETS2 Overlay");
            }
            catch (Exception ex) { MessageBox.Show(Fenster, "Abgebrochen: " + ex.Message, "ETS2 Overlay"); }
        }
        // Re-checks the folder so the plugin text and button show the result of the install
        // attempt.
        Anzeigen();
    }

    /// <summary>
    /// Builds the minimap road map from the game files on a background thread, shows progress, and
    /// loads the result into the overlay when done.
    /// </summary>
    private async Task KarteErzeugen()
    {
        // Set first so any Anzeigen call during the build leaves the map area alone.
        karteLaeuft = true;
        var knopf = F<Button>("KarteKnopf");
        var balken = F<ProgressBar>("KarteFortschritt");
        var text = F<TextBlock>("KarteText");
        knopf.IsEnabled = false;
        balken.Visibility = Visibility.Visible; balken.Value = 0;
        // The folder is copied into a local before the background task starts, so the worker never
        // reads the settings object.
        var spiel = einst.Spielordner;

        // Progress is created on the UI thread and posts its callback back there, so the lambda
        // may set the bar and text directly even when Report is called from the worker.
        IProgress<(double wert, string t)> melder = new Progress<(double wert, string t)>(p =>
        {
            // The bar's XAML Maximum is 1, so the reported value is a fraction: 0.5 shows half
            // full.
            balken.Value = p.wert; text.Text = p.t;
        });
        try
        {
            // Task.Run keeps the long build off the UI thread; the builder's callback just
            // forwards each value and message to the progress reporter.
            await Task.Run(() => KartenErzeuger.Erzeugen(spiel, Overlay.StandardKartenOrdner,
                (w, t) => melder.Report((w, t))));
            // Runs only if the build did not throw, so a failed build never loads a partial map
            // folder.
            overlay.KarteLaden(Overlay.StandardKartenOrdner);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown, but not rethrown, so the reset below always runs.
            Protokoll.Fehler(ex);
            MessageBox.Show(Fenster, "Die Karte konnte nicht erzeugt werden:\n" + ex.Message, "ETS2 Overlay");
        }
        // Cleared before Anzeigen so that call redraws the map text and re-enables the button.
        karteLaeuft = false;
        balken.Visibility = Visibility.Collapsed;
        Anzeigen();
    }

    // === Farben ===

    private static System.Windows.Media.Brush VorschauPinsel(IList<string> hex)
    {
        // Unreadable hex strings are dropped instead of failing, so the preview shows only valid
        // colours.
        var farben = hex.Select(Overlay.FarbeLesen).Where(c => c.HasValue).Select(c => c!.Value).ToList();
        // No valid colours gives a transparent brush, and one gives a solid brush.
        if (farben.Count == 0) return System.Windows.Media.Brushes.Transparent;
        if (farben.Count == 1) return new System.Windows.Media.SolidColorBrush(farben[0]);
        var stops = new System.Windows.Media.GradientStopCollection();
        // Stops are spread evenly from 0 to 1: three colours sit at offsets 0, 0.5 and 1.
        for (var i = 0; i < farben.Count; i++) stops.Add(new System.Windows.Media.GradientStop(farben[i], i / (double)(farben.Count - 1)));
        // An angle of 0 runs the gradient horizontally from left to right.
        return new System.Windows.Media.LinearGradientBrush(stops, 0);
    }

    /// <summary>
    /// Adds one button per preset, each showing a small preview swatch next to the preset name.
    /// </summary>
    private void VorlagenAufbauen()
    {
        var reihe = F<WrapPanel>("Vorlagen");
        foreach (var (name, farben) in Vorlagen)
        {
            var knopf = new Button
            {
                Style = (Style)Fenster.FindResource("KnopfLeise"),
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10, 6, 12, 6),
                FontWeight = FontWeights.Normal,
            };
            var inhalt = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Swatch uses the same brush logic as the live preview, so a preset looks the same
            // before and after it is chosen.
            inhalt.Children.Add(new Border { Width = 26, Height = 14, CornerRadius = new CornerRadius(4), Background = VorschauPinsel(farben), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            inhalt.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            knopf.Content = inhalt;
            knopf.Click += (_, _) =>
            {
                // ToList makes a separate list, so later edits to einst.Farben through the colour
                // list do not change the static preset array.
                einst.Farben = farben.ToList();
                FarbenGeaendert();
            };
            reihe.Children.Add(knopf);
        }
    }

    /// <summary>
    /// Clears and rebuilds the whole colour list from einst.Farben, so every button's captured
    /// index always matches the current list.
    /// </summary>
    private void FarbListeZeigen()
    {
        var reihe = F<WrapPanel>("FarbListe");
        reihe.Children.Clear();
        // A missing colour list is replaced by a copy of the overlay's defaults, so edits never
        // change the defaults themselves.
        einst.Farben ??= [.. Overlay.StandardFarben];

        for (var i = 0; i < einst.Farben.Count; i++)
        {
            // The for-loop variable is shared by all iterations, so each closure needs its own
            // copy of the index.
            var index = i;
            // A stored string that does not parse is shown as red, but the stored text is left as
            // it is until the user picks a new colour.
            var farbe = Overlay.FarbeLesen(einst.Farben[i]) ?? System.Windows.Media.Colors.Red;

            var feld = new Button
            {
                Width = 40, Height = 40, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = einst.Farben[i] + " – klicken zum Ändern",
                Template = FarbfeldVorlage(),
                Background = new System.Windows.Media.SolidColorBrush(farbe),
            };
            feld.Click += (_, _) =>
            {
                // The picker starts at the current colour; cancelling leaves the list unchanged.
                var neu = FarbeWaehlen(farbe);
                if (neu == null) return;
                // Replaces the entry in place, keeping the order of the gradient.
                einst.Farben[index] = neu;
                FarbenGeaendert();
            };

            var zelle = new Grid { Margin = new Thickness(0, 0, 10, 10) };
            zelle.Children.Add(feld);
            // The remove button appears only when there are at least two colours, so the list
            // cannot be emptied from here.
            if (einst.Farben.Count > 1)
            {
                var entfernen = new Button
                {
                    Content = "×", Width = 18, Height = 18, FontSize = 12, Padding = new Thickness(0),
                    Margin = new Thickness(0, -6, -6, 0), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Style = (Style)Fenster.FindResource("KnopfLeise"), ToolTip = "Farbe entfernen",
                };
                // Removing shifts later entries down, which is why the list is rebuilt immediately
                // with fresh indexes.
                entfernen.Click += (_, _) => { einst.Farben.RemoveAt(index); FarbenGeaendert(); };
                zelle.Children.Add(entfernen);
            }
            reihe.Children.Add(zelle);
        }

        // At most eight colours: the add button is only shown below that count.
        if (einst.Farben.Count < 8)
        {
            var hinzu = new Button
            {
                Content = "+", Width = 40, Height = 40, FontSize = 22, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 10),
                Style = (Style)Fenster.FindResource("KnopfLeise"), ToolTip = "Farbe hinzufügen",
            };
            hinzu.Click += (_, _) =>
            {
                // The starting colour follows the current count, so with three colours the dialog
                // opens on the fourth suggestion; every entry of Vorschlaege is a valid hex, so
                // the value is never null.
                var start = Overlay.FarbeLesen(Vorschlaege[einst.Farben.Count % Vorschlaege.Length])!.Value;
                var neu = FarbeWaehlen(start);
                if (neu == null) return;
                einst.Farben.Add(neu);
                FarbenGeaendert();
            };
            reihe.Children.Add(hinzu);
        }

        // The preview bar uses the full list with the same gradient rules as the preset swatches.
        F<Border>("FarbVorschau").Background = VorschauPinsel(einst.Farben);
        // Moving the gradient only makes sense with more than one colour, so the checkbox is
        // disabled for a single colour.
        F<CheckBox>("CBewegen").IsEnabled = einst.Farben.Count > 1;
    }

    /// <summary>Vorlage ohne Rand, damit die Farbe des Knopfs sichtbar ist.</summary>
    private static ControlTemplate FarbfeldVorlage() => (ControlTemplate)XamlReader.Parse(
        @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' CornerRadius='9' BorderBrush='#3A3E48' BorderThickness='2'/></ControlTemplate>");

    /// <summary>Öffnet den Windows-Farbwähler, liefert `#RRGGBB` oder null.</summary>
    private string? FarbeWaehlen(System.Windows.Media.Color start)
    {
        // Uses the Windows Forms colour dialog; only red, green and blue are passed in and out, so
        // alpha is always dropped.
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(start.R, start.G, start.B),
        };
        // Cancel returns null; OK returns uppercase hex, for example red 255, green 138, blue 30
        // gives "#FF8A1E".
        return dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK
            ? null
            : $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
    }

    /// <summary>
    /// The list is rebuilt before saving so the controls and preview already show the change when
    /// Uebernehmen refreshes the rest.
    /// </summary>
    private void FarbenGeaendert()
    {
        FarbListeZeigen();
        Uebernehmen();
    }

    /// <summary>
    /// Reads the embedded licence text into memory and shows it in a modal, read-only window
    /// centred over this one.
    /// </summary>
    private void LizenzenZeigen()
    {
        string text;
        // The stream and reader are closed before the window opens, since the text is fully read
        // by then.
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LIZENZEN.txt")!)
        using (var leser = new System.IO.StreamReader(s)) text = leser.ReadToEnd();

        var fenster = new Window
        {
            Title = "Lizenzen – ETS2 Overlay", Width = 640, Height = 560,
            Owner = Fenster, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0E, 0x0F, 0x13)),
        };
        fenster.Content = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x18, 0x1E)),
            Foreground = System.Windows.Media.Brushes.Gainsboro,
        };
        // ShowDialog blocks until the licence window closes, and Owner keeps it in front of the
        // main window.
        fenster.ShowDialog();
    }

    /// <summary>Fenster nach vorn holen (z. B. aus dem Tray-Menü).</summary>
    public void Zeigen()
    {
        // Show is needed because closing only hides the window.
        Fenster.Show();
        // A window hidden while minimized would otherwise reappear minimized, so it is restored
        // first.
        if (Fenster.WindowState == WindowState.Minimized) Fenster.WindowState = WindowState.Normal;
        // Activate brings it to the front, for example when called from the tray menu.
        Fenster.Activate();
    }

    // ====================== Oberfläche ======================
    private const string Oberflaeche =
@"<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
        xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        Title=""ETS2 Overlay"" Width=""500"" Height=""860"" MinWidth=""460"" MinHeight=""500""
        Background=""#0E0F13"" Foreground=""#F2F4F7"" FontFamily=""Bahnschrift, Segoe UI"" FontSize=""14""
        WindowStartupLocation=""CenterScreen"" UseLayoutRounding=""True"">
  <Window.Resources>
    <SolidColorBrush x:Key=""Rot"" Color=""#E8262B""/>
    <SolidColorBrush x:Key=""Grau"" Color=""#9AA3AE""/>
    <Style x:Key=""Karte"" TargetType=""Border"">
      <Setter Property=""Background"" Value=""#16181E""/>
      <Setter Property=""BorderBrush"" Value=""#262931""/>
      <Setter Property=""BorderThickness"" Value=""1""/>
      <Setter Property=""CornerRadius"" Value=""10""/>
      <Setter Property=""Padding"" Value=""18,14""/>
      <Setter Property=""Margin"" Value=""0,0,0,12""/>
    </Style>
    <Style x:Key=""Titel"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""12""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Foreground"" Value=""#9AA3AE""/>
      <Setter Property=""Margin"" Value=""0,0,0,10""/>
    </Style>
    <Style x:Key=""Hinweis"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""12""/>
      <Setter Property=""Foreground"" Value=""#9AA3AE""/>
      <Setter Property=""TextWrapping"" Value=""Wrap""/>
    </Style>
    <Style x:Key=""Knopf"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""White""/>
      <Setter Property=""Background"" Value=""#E8262B""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Padding"" Value=""14,7""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""Rahmen"" Background=""{TemplateBinding Background}"" CornerRadius=""6"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Rahmen"" Property=""Opacity"" Value=""0.85""/></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""Rahmen"" Property=""Opacity"" Value=""0.4""/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""KnopfLeise"" TargetType=""Button"" BasedOn=""{StaticResource Knopf}"">
      <Setter Property=""Background"" Value=""#2A2D35""/>
    </Style>
    <Style TargetType=""CheckBox"">
      <Setter Property=""Foreground"" Value=""#F2F4F7""/>
      <Setter Property=""Margin"" Value=""0,4""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""CheckBox"">
            <StackPanel Orientation=""Horizontal"" Background=""Transparent"">
              <Border x:Name=""Kasten"" Width=""20"" Height=""20"" CornerRadius=""5"" Background=""#2A2D35"" BorderBrush=""#3A3E48"" BorderThickness=""1"">
                <Path x:Name=""Haken"" Data=""M4.5,10 L8.5,14 L15.5,6"" Stroke=""White"" StrokeThickness=""2.2"" Visibility=""Collapsed""
                      StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round"" StrokeLineJoin=""Round""/>
              </Border>
              <ContentPresenter Margin=""10,0,0,0"" VerticalAlignment=""Center""/>
            </StackPanel>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsChecked"" Value=""True"">
                <Setter TargetName=""Kasten"" Property=""Background"" Value=""#E8262B""/>
                <Setter TargetName=""Kasten"" Property=""BorderBrush"" Value=""#E8262B""/>
                <Setter TargetName=""Haken"" Property=""Visibility"" Value=""Visible""/>
              </Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.4""/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""Leer"" TargetType=""RepeatButton"">
      <Setter Property=""Focusable"" Value=""False""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""RepeatButton"">
            <Border Background=""Transparent""><Border Height=""6"" CornerRadius=""3"" Background=""{TemplateBinding Background}""/></Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style TargetType=""Slider"">
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""IsMoveToPointEnabled"" Value=""True""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Slider"">
            <Grid Height=""22"">
              <Track x:Name=""PART_Track"">
                <Track.DecreaseRepeatButton><RepeatButton Style=""{StaticResource Leer}"" Background=""#E8262B"" Command=""Slider.DecreaseLarge""/></Track.DecreaseRepeatButton>
                <Track.IncreaseRepeatButton><RepeatButton Style=""{StaticResource Leer}"" Background=""#2A2D35"" Command=""Slider.IncreaseLarge""/></Track.IncreaseRepeatButton>
                <Track.Thumb>
                  <Thumb>
                    <Thumb.Template>
                      <ControlTemplate TargetType=""Thumb"">
                        <Ellipse Width=""18"" Height=""18"" Fill=""White"" Stroke=""#E8262B"" StrokeThickness=""3""/>
                      </ControlTemplate>
                    </Thumb.Template>
                  </Thumb>
                </Track.Thumb>
              </Track>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>

  <ScrollViewer VerticalScrollBarVisibility=""Auto"">
    <StackPanel Margin=""20,18,20,20"">

      <DockPanel Margin=""2,0,0,16"">
        <TextBlock x:Name=""Version"" DockPanel.Dock=""Right"" Style=""{StaticResource Hinweis}"" VerticalAlignment=""Bottom"" Margin=""0,0,0,6""/>
        <TextBlock FontSize=""32"" FontWeight=""Bold"" FontStyle=""Italic"">
          <Run Text=""ETS""/><Run Text=""2"" Foreground=""#FF2B2B""/><Run Text="" OVERLAY"" FontSize=""20"" Foreground=""#9AA3AE""/>
        </TextBlock>
      </DockPanel>

      <!-- Status -->
      <Border Style=""{StaticResource Karte}"">
        <StackPanel>
          <StackPanel Orientation=""Horizontal"">
            <Ellipse x:Name=""StatusPunkt"" Width=""10"" Height=""10"" Fill=""#9AA3AE"" VerticalAlignment=""Center""/>
            <TextBlock x:Name=""StatusText"" Text=""Warte auf ETS2 …"" FontSize=""16"" FontWeight=""SemiBold"" Margin=""10,0,0,0""/>
          </StackPanel>
          <DockPanel Margin=""0,12,0,0"">
            <Button x:Name=""PluginKnopf"" DockPanel.Dock=""Right"" Style=""{StaticResource Knopf}"" Content=""Plugin einbauen""/>
            <TextBlock x:Name=""PluginText"" Style=""{StaticResource Hinweis}"" VerticalAlignment=""Center"" Margin=""0,0,12,0""/>
          </DockPanel>
          <DockPanel Margin=""0,10,0,0"">
            <Button x:Name=""OrdnerKnopf"" DockPanel.Dock=""Right"" Style=""{StaticResource KnopfLeise}"" Content=""Ändern""/>
            <TextBlock x:Name=""OrdnerText"" Style=""{StaticResource Hinweis}"" VerticalAlignment=""Center"" Margin=""0,0,12,0"" TextTrimming=""CharacterEllipsis""/>
          </DockPanel>
        </StackPanel>
      </Border>

      <!-- An / Aus -->
      <Button x:Name=""AnAusKnopf"" Style=""{StaticResource Knopf}"" Height=""58"" FontSize=""20"" Content=""OVERLAY AN"" Margin=""0,0,0,6""/>
      <DockPanel Margin=""2,0,0,14"">
        <Button x:Name=""TestbildKnopf"" DockPanel.Dock=""Right"" Style=""{StaticResource KnopfLeise}"" Content=""Testbild zeigen""/>
        <TextBlock Style=""{StaticResource Hinweis}"" VerticalAlignment=""Center"" Text=""Im Spiel: Strg+Umschalt+F9 = an/aus, Strg+Umschalt+F8 = nur Cockpit""/>
      </DockPanel>

      <!-- Größe -->
      <Border Style=""{StaticResource Karte}"">
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width=""110""/><ColumnDefinition Width=""*""/><ColumnDefinition Width=""52""/></Grid.ColumnDefinitions>
          <Grid.RowDefinitions><RowDefinition Height=""Auto""/><RowDefinition Height=""34""/><RowDefinition Height=""34""/><RowDefinition Height=""34""/></Grid.RowDefinitions>
          <TextBlock Grid.ColumnSpan=""3"" Text=""GRÖSSE"" Style=""{StaticResource Titel}""/>
          <TextBlock Grid.Row=""1"" Text=""Leiste oben"" VerticalAlignment=""Center""/>
          <Slider x:Name=""GroesseOben"" Grid.Row=""1"" Grid.Column=""1"" Minimum=""50"" Maximum=""150"" VerticalAlignment=""Center""/>
          <TextBlock x:Name=""GroesseObenWert"" Grid.Row=""1"" Grid.Column=""2"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""/>
          <TextBlock Grid.Row=""2"" Text=""Unten"" VerticalAlignment=""Center""/>
          <Slider x:Name=""GroesseUnten"" Grid.Row=""2"" Grid.Column=""1"" Minimum=""40"" Maximum=""130"" VerticalAlignment=""Center""/>
          <TextBlock x:Name=""GroesseUntenWert"" Grid.Row=""2"" Grid.Column=""2"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""/>
          <TextBlock Grid.Row=""3"" Text=""Deckkraft"" VerticalAlignment=""Center""/>
          <Slider x:Name=""Deckkraft"" Grid.Row=""3"" Grid.Column=""1"" Minimum=""30"" Maximum=""100"" VerticalAlignment=""Center""/>
          <TextBlock x:Name=""DeckkraftWert"" Grid.Row=""3"" Grid.Column=""2"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""/>
        </Grid>
      </Border>

      <!-- Anzeigen -->
      <Border Style=""{StaticResource Karte}"">
        <StackPanel>
          <TextBlock Text=""WAS SOLL ANGEZEIGT WERDEN?"" Style=""{StaticResource Titel}""/>
          <CheckBox x:Name=""CLeiste"" Content=""Leiste oben""/>
          <WrapPanel Margin=""30,0,0,6"">
            <CheckBox x:Name=""CLeisteUhr"" Content=""Uhrzeit"" Margin=""0,4,18,4""/>
            <CheckBox x:Name=""CLeisteLkw"" Content=""LKW"" Margin=""0,4,18,4""/>
            <CheckBox x:Name=""CLeisteFracht"" Content=""Fracht"" Margin=""0,4,18,4""/>
            <CheckBox x:Name=""CLeisteZiel"" Content=""Ziel"" Margin=""0,4,18,4""/>
            <CheckBox x:Name=""CLeisteZeit"" Content=""Restzeit"" Margin=""0,4,18,4""/>
          </WrapPanel>
          <CheckBox x:Name=""CAuftrag"" Content=""Aktuelle Aufgabe (unten links)""/>
          <CheckBox x:Name=""CCockpit"" Content=""Cockpit mit Tacho (unten Mitte)""/>
          <CheckBox x:Name=""CLeuchten"" Content=""Kontrollleuchten"" Margin=""30,4,0,4""/>
          <CheckBox x:Name=""CNavi"" Content=""Navigation (unten rechts)""/>
          <CheckBox x:Name=""CMinimap"" Content=""Minimap mit Straßenkarte"" Margin=""30,4,0,4""/>
        </StackPanel>
      </Border>

      <!-- Farben -->
      <Border Style=""{StaticResource Karte}"">
        <StackPanel>
          <TextBlock Text=""FARBEN"" Style=""{StaticResource Titel}""/>
          <WrapPanel x:Name=""Vorlagen""/>
          <TextBlock Style=""{StaticResource Hinweis}"" Margin=""0,8,0,8""
                     Text=""Deine Farben: eine Farbe = einfarbig, mehrere = Farbverlauf. Klick auf eine Farbe ändert sie, × entfernt sie.""/>
          <WrapPanel x:Name=""FarbListe""/>
          <Border x:Name=""FarbVorschau"" Height=""10"" CornerRadius=""5"" Margin=""0,10,0,0""/>
          <CheckBox x:Name=""CBewegen"" Content=""Farbverlauf bewegen (lebendiger Regenbogen-Effekt)"" Margin=""0,12,0,0""/>
        </StackPanel>
      </Border>

      <!-- Bildschirm -->
      <Border Style=""{StaticResource Karte}"">
        <StackPanel>
          <TextBlock Text=""BILDSCHIRM"" Style=""{StaticResource Titel}""/>
          <ComboBox x:Name=""Bildschirm"" Height=""30"" VerticalContentAlignment=""Center""/>
          <TextBlock Style=""{StaticResource Hinweis}"" Margin=""0,8,0,0""
                     Text=""Das Overlay liegt nur über dem Spiel, wenn ETS2 nicht im exklusiven Vollbild läuft (Optionen → Grafik → Vollbild aus).""/>
        </StackPanel>
      </Border>

      <!-- Karte -->
      <Border Style=""{StaticResource Karte}"">
        <StackPanel>
          <TextBlock Text=""STRASSENKARTE FÜR DIE MINIMAP"" Style=""{StaticResource Titel}""/>
          <DockPanel>
            <Button x:Name=""KarteKnopf"" DockPanel.Dock=""Right"" Style=""{StaticResource Knopf}"" Content=""Karte erzeugen""/>
            <TextBlock x:Name=""KarteText"" Style=""{StaticResource Hinweis}"" VerticalAlignment=""Center"" Margin=""0,0,12,0""/>
          </DockPanel>
          <ProgressBar x:Name=""KarteFortschritt"" Height=""6"" Margin=""0,10,0,0"" Maximum=""1"" Foreground=""#E8262B"" Background=""#2A2D35"" BorderThickness=""0"" Visibility=""Collapsed""/>
          <TextBlock Style=""{StaticResource Hinweis}"" Margin=""0,8,0,0""
                     Text=""Die Karte wird einmalig aus deinen eigenen Spieldateien erzeugt (dauert einige Minuten). Nach Spiel-Updates oder neuen Karten-DLCs einfach neu erzeugen.""/>
        </StackPanel>
      </Border>

      <TextBlock Style=""{StaticResource Hinweis}"" Margin=""2,4,2,0""
                 Text=""Fenster schließen = Overlay läuft im Hintergrund weiter (Symbol unten rechts in der Taskleiste). Beenden über Rechtsklick auf das Symbol.""/>

      <TextBlock Style=""{StaticResource Hinweis}"" Margin=""2,10,2,0"" Opacity=""0.7""
                 Text=""Verwendet: scs-sdk-plugin von PluginAutor (Telemetrie), ts-map von KartenAutor (Karte, MIT-Lizenz), libdeflate. Kein offizielles Produkt von SCS Software oder TruckersMP.""/>
      <Button x:Name=""LizenzKnopf"" Style=""{StaticResource KnopfLeise}"" Content=""Lizenzen anzeigen"" HorizontalAlignment=""Left"" Margin=""2,10,0,0"" Padding=""10,5"" FontSize=""12""/>
    </StackPanel>
  </ScrollViewer>
</Window>";
}
