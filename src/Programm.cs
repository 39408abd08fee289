/*
 * Start of the program. "--plugin-einbauen <folder>" is the elevated second instance that
 * Hauptfenster starts when the game folder needs administrator rights; it installs the plugin and
 * ends. "--vorschau <file.png>" saves a picture of the overlay with the test picture. Otherwise it
 * builds settings, telemetry, overlay and settings window, puts the tray icon in place and wires
 * the two key combinations; closing the window only hides it, and "Beenden" in the tray menu ends
 * the program.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ets2Overlay;

public static class Programm
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--plugin-einbauen")
        {
            try
            {
                Spiel.PluginEinbauen(args[1]).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler(ex);
                return 1;
            }
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var einst = Einstellungen.Laden();
        var tele = new ScsTelemetrie();

        if (args.Length == 2 && args[0] == "--vorschau")
        {
            tele.Demo = true;
            // Wie beim Knopf "Testbild zeigen": das Testbild schaltet das Overlay an (nicht gespeichert).
            einst.OverlayAn = true;
            var bild = new Overlay(einst, tele, vorschau: true);
            bild.Aktualisieren();
            // Let the windows lay out before they are drawn.
            app.Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
            bild.BildSpeichern(args[1]);
            bild.Beenden();
            return 0;
        }

        var overlay = new Overlay(einst, tele);
        var fenster = new Hauptfenster(einst, overlay);

        // Strg+Umschalt+F8 (Id 1): nur Cockpit; nochmal gedrückt kommen Leiste, Auftrag und Navi
        // wieder so, wie sie waren. Gesetzt über die Haken im Fenster, damit sie zur Einstellung
        // passen; ihre Handler speichern und wenden an.
        (bool Leiste, bool Auftrag, bool Navi)? gemerkt = null;
        void Haken(bool leiste, bool auftrag, bool navi)
        {
            foreach (var (name, an) in new[] { ("CLeiste", leiste), ("CAuftrag", auftrag), ("CNavi", navi) })
                ((CheckBox)fenster.Fenster.FindName(name)).IsChecked = an;
        }
        overlay.TasteGedrueckt += id =>
        {
            if (id == 2) { fenster.UmschaltenAnAus(); return; }
            if (id != 1) return;
            if (einst.Leiste || einst.Auftrag || einst.Navi)
            {
                gemerkt = (einst.Leiste, einst.Auftrag, einst.Navi);
                Haken(false, false, false);
            }
            else if (gemerkt is var (leiste, auftrag, navi))
            {
                Haken(leiste, auftrag, navi);
                gemerkt = null;
            }
        };

        // Symbol unten rechts in der Taskleiste
        System.Drawing.Icon icon;
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("symbol.ico")!)
            icon = new System.Drawing.Icon(s);
        var symbol = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon,
            Text = "ETS2 Overlay",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        symbol.DoubleClick += (_, _) => fenster.Zeigen();
        symbol.ContextMenuStrip.Items.Add("Einstellungen", null, (_, _) => fenster.Zeigen());
        symbol.ContextMenuStrip.Items.Add("Beenden", null, (_, _) =>
        {
            fenster.WirklichSchliessen = true;
            fenster.Fenster.Close();
            overlay.Beenden();
            symbol.Visible = false;
            symbol.Dispose();
            app.Shutdown();
        });
        symbol.Visible = true;

        fenster.Zeigen();
        return app.Run();
    }
}
