/*
 * Builds four borderless, transparent, always-on-top WPF windows from XAML text, then keeps them
 * filled with live telemetry. The constructor wraps each window in OverlayFenster and makes it
 * click-through. It registers two key combinations on the top bar window, except in preview mode.
 * It draws the static dial geometry, loads the map folder, applies the settings and starts a 100
 * ms DispatcherTimer. Each tick calls Aktualisieren, which calls Tele.Lesen and then writes bar,
 * cockpit, job and navigation values into named elements. E<T> finds those elements across all
 * windows and caches them. Accent colours reach every window through dynamic resources: Einfaerben
 * inserts them into the XAML and FarbenAnwenden replaces them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;
using Screen = System.Windows.Forms.Screen;

namespace Ets2Overlay;

/// <summary>
/// Das ETS2-Overlay: vier transparente, klickdurchlässige Fenster an den Bildschirmrändern,
/// die live die Telemetrie aus ETS2 anzeigen.
/// </summary>
public class Overlay
{
    /// <summary>
    /// Settings object shared with the caller. Some fields are read on every tick (OverlayAn,
    /// Minimap, LeisteZiel, FarbenBewegen). Others take effect only when EinstellungenAnwenden or
    /// FarbenAnwenden runs again.
    /// </summary>
    private readonly Einstellungen einst;
    /// <summary>
    /// Telemetry source. Aktualisieren calls Lesen on it once per update, before any of the typed
    /// accessors (F, UInt, S, Bool and so on) are used.
    /// </summary>
    public readonly ScsTelemetrie Tele;
    /// <summary>
    /// Preview mode does three things. It registers no key combinations, fixes the layout area at
    /// 1920×1080, and parks every window off-screen in Positionieren.
    /// </summary>
    private readonly bool vorschau;
    /// <summary>
    /// Created in the constructor and stopped only by Beenden. It runs on the UI dispatcher, so
    /// Takt can touch elements directly.
    /// </summary>
    private readonly DispatcherTimer takt;
    /// <summary>
    /// Tick counter. Every 20th tick, which is about two seconds at 100 ms per tick, the visible
    /// windows are pushed to the front again.
    /// </summary>
    private int zaehler;
    /// <summary>
    /// Layout area in WPF units, set by EinstellungenAnwenden. Position measures all anchors
    /// against its edges.
    /// </summary>
    private Rect flaeche;

    /// <summary>
    /// Result of the most recent Tele.Lesen call. ZustandGeaendert fires only when this value
    /// flips.
    /// </summary>
    public bool Verbunden { get; private set; }

    /// <summary>
    /// German formatting: "N0" groups thousands with a dot and "0.0" uses a decimal comma, so 12345
    /// becomes "12.345" and 8.4 becomes "8,4".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Indexed by the whole game day modulo 7, so day 0 of game time maps to "Mo".
    /// </summary>
    private static readonly string[] Tage = ["Mo", "Di", "Mi", "Do", "Fr", "Sa", "So"];

    /// <summary>
    /// Fixed status colours, created by Farbe and therefore frozen. They are assigned to many
    /// elements across all four windows and are never changed.
    /// </summary>
    private static readonly Brush Weiß = Farbe("#F2F4F7");
    private static readonly Brush Grau = Farbe("#9AA3AE");
    private static readonly Brush Aus = Farbe("#40FFFFFF");
    private static readonly Brush Rot = Farbe("#FF3B3B");
    private static readonly Brush Gelb = Farbe("#FFB547");
    private static readonly Brush Grün = Farbe("#39E46F");
    private static readonly Brush Blau = Farbe("#3BA0FF");

    /// <summary>
    /// The cast and the null-forgiving operator throw if the text is not a colour, so this is only
    /// used with constant strings. FarbeLesen is the variant that tolerates bad input.
    /// </summary>
    private static SolidColorBrush Farbe(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    // Standard-Akzentfarbe
    public static readonly string[] StandardFarben =
        ["#E8262B"];

    /// <summary>Standard-Ordner der Navi-Karte.</summary>
    public static string StandardKartenOrdner => System.IO.Path.Combine(Einstellungen.Ordner, "karte");

    // Koordinaten-Spur
    private readonly KartenSpur spur = new();
    /// <summary>
    /// Stays null when karte.json is missing or fails to load. In that case the minimap draws a
    /// grid instead of tiles.
    /// </summary>
    private KartenInfo? karte;        // Karte, falls vorhanden
    private string kartenOrdner = ""; // Ordner der aktuellen Karte
    /// <summary>
    /// Filled from staedte.json by KarteLaden. If two entries share an id, the later one wins.
    /// ZielZeichnen looks the destination id up here, so an empty map means no destination marker.
    /// </summary>
    private Dictionary<string, Stadt> staedte = []; // Städte, nach Id

    // Skalenwinkel des 270°-Ringes
    private const double TachoStart = 135, TachoWinkel = 270;

    // Module und ihre Oberflächen-Elemente
    private readonly Dictionary<string, Modul> module = new()
    {
        ["leiste"] = new Modul
        {
            Name = "leiste", Anker = "oben", Fenster = NeuesFenster("""
                <Grid>
                  <Grid x:Name="Leiste" Height="60" HorizontalAlignment="Center">
                    <Polygon Points="0,0 100,0 96,58 4,58" Stretch="Fill" HorizontalAlignment="Left" Width="{Binding ActualWidth, ElementName=LeisteInhalt}" Fill="#EB0B0C10" Stroke="#E8262B" StrokeThickness="2" StrokeLineJoin="Round" Effect="{StaticResource Glut}"/>
                    <Polygon HorizontalAlignment="Left" Margin="58,9,0,0" Points="22,0 56,0 34,40 0,40" Fill="#FF2B2B" Effect="{StaticResource Glut}"/>
                    <Polygon HorizontalAlignment="Right" Margin="0,9,58,0" Points="0,0 34,0 56,40 22,40" Fill="#FF2B2B" Effect="{StaticResource Glut}"/>
                    <Border x:Name="LeisteInhalt" Padding="140,0,140,3" HorizontalAlignment="Left">
                      <StackPanel Orientation="Horizontal" VerticalAlignment="Center">
                        <StackPanel x:Name="GruppeUhr" Orientation="Horizontal">
                          <Path Style="{StaticResource Ikon}" Data="M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14"/>
                          <TextBlock x:Name="LeisteUhr" Style="{StaticResource LeisteText}"/>
                          <Rectangle Style="{StaticResource Trenner}"/>
                        </StackPanel>
                        <StackPanel x:Name="GruppeLkw" Orientation="Horizontal">
                          <Path Style="{StaticResource Ikon}" Data="M2.5,6.5 H14 V16.5 H2.5 Z M14,9.5 H18 L21.5,13 V16.5 H14 M6.5,16.5 A2,2 0 1 1 6.49,16.5 M17.5,16.5 A2,2 0 1 1 17.49,16.5"/>
                          <TextBlock x:Name="Marke" Style="{StaticResource LeisteText}" FontWeight="Bold" MaxWidth="300" TextTrimming="CharacterEllipsis"/>
                        </StackPanel>
                        <TextBlock Margin="34,0" VerticalAlignment="Center" FontSize="36" FontWeight="Bold" FontStyle="Italic">
                          <Run x:Name="LogoA" Text="ETS"/><Run x:Name="LogoB" Text="2" Foreground="#FF2B2B"/>
                        </TextBlock>
                        <StackPanel x:Name="GruppeFracht" Orientation="Horizontal">
                          <Path Style="{StaticResource Ikon}" Data="M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M4,7.5 L12,12 L20,7.5 M12,12 V21"/>
                          <TextBlock x:Name="LeisteFracht" Style="{StaticResource LeisteText}" MaxWidth="260" TextTrimming="CharacterEllipsis"/>
                        </StackPanel>
                        <StackPanel x:Name="GruppeZiel" Orientation="Horizontal">
                          <Rectangle Style="{StaticResource Trenner}"/>
                          <Path Style="{StaticResource Ikon}" Data="M6,21 V4 M6,4.5 H18 L15.5,8.5 L18,12.5 H6"/>
                          <TextBlock x:Name="LeisteZiel" Style="{StaticResource LeisteText}" MaxWidth="240" TextTrimming="CharacterEllipsis"/>
                        </StackPanel>
                        <StackPanel x:Name="GruppeZeit" Orientation="Horizontal">
                          <Rectangle Style="{StaticResource Trenner}"/>
                          <Path Style="{StaticResource Ikon}" Data="M12,5.5 A7.5,7.5 0 1 1 11.99,5.5 Z M12,13 V9.5 M10,2.5 H14 M12,2.5 V5.5 M18,6.5 L19.5,5"/>
                          <TextBlock x:Name="LeisteZeit" Style="{StaticResource LeisteText}"/>
                        </StackPanel>
                      </StackPanel>
                    </Border>
                  </Grid>
                  <Border x:Name="Warten" Visibility="Collapsed" Background="#E60B0C10" BorderBrush="#E8262B" BorderThickness="1.5,0,1.5,1.5"
                          CornerRadius="0,0,6,6" Padding="20,9" HorizontalAlignment="Center" VerticalAlignment="Top" Effect="{StaticResource Glut}">
                    <TextBlock x:Name="WartenText" Text="Warte auf ETS2 …" FontSize="15" Foreground="#9AA3AE"/>
                  </Border>
                </Grid>
                """)
        },
        ["auftrag"] = new Modul
        {
            Name = "auftrag", Anker = "untenlinks", Fenster = NeuesFenster("""
                <Grid Width="390">
                  <Border Style="{StaticResource Karte}"/>
                  <StackPanel Margin="16,13,16,15">
                    <DockPanel>
                      <Path DockPanel.Dock="Left" Style="{StaticResource Ikon}" Stroke="#FF2B2B" Data="M3.5,8 H20.5 V19.5 H3.5 Z M9,8 V5.5 H15 V8 M3.5,13 H20.5"/>
                      <Path DockPanel.Dock="Right" Style="{StaticResource Ikon}" Stroke="#9AA3AE" Data="M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M4,7.5 L12,12 L20,7.5 M12,12 V21"/>
                      <TextBlock Text="Aktuelle Aufgabe" FontSize="18" FontWeight="SemiBold" Margin="10,0,0,0" VerticalAlignment="Center"/>
                    </DockPanel>
                    <Rectangle Height="1" Fill="#40FF2B2B" Margin="0,10,0,8"/>
                    <Grid>
                      <Grid.ColumnDefinitions><ColumnDefinition Width="112"/><ColumnDefinition Width="*"/></Grid.ColumnDefinitions>
                      <Grid.RowDefinitions>
                        <RowDefinition Height="27"/><RowDefinition Height="27"/><RowDefinition Height="27"/><RowDefinition Height="27"/>
                        <RowDefinition Height="27"/><RowDefinition Height="27"/><RowDefinition Height="27"/>
                      </Grid.RowDefinitions>
                      <TextBlock Grid.Row="0" Text="Fracht:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="1" Text="Von:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="2" Text="Nach:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="3" Text="Lieferfrist:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="4" Text="Ankunft:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="5" Text="Lohn:" Style="{StaticResource Klein}"/>
                      <TextBlock Grid.Row="6" Text="Frachtschaden:" Style="{StaticResource Klein}"/>
                      <TextBlock x:Name="AFracht"  Grid.Row="0" Grid.Column="1" Style="{StaticResource Wert}"/>
                      <TextBlock x:Name="AVon"     Grid.Row="1" Grid.Column="1" Style="{StaticResource Wert}"/>
                      <TextBlock x:Name="ANach"    Grid.Row="2" Grid.Column="1" Style="{StaticResource Wert}"/>
                      <TextBlock x:Name="AFrist"   Grid.Row="3" Grid.Column="1" Style="{StaticResource Wert}"/>
                      <TextBlock x:Name="AAnkunft" Grid.Row="4" Grid.Column="1" Style="{StaticResource Wert}"/>
                      <TextBlock x:Name="ALohn"    Grid.Row="5" Grid.Column="1" Style="{StaticResource Wert}" Foreground="#FFB547"/>
                      <TextBlock x:Name="ASchaden" Grid.Row="6" Grid.Column="1" Style="{StaticResource Wert}"/>
                    </Grid>
                    <TextBlock x:Name="AHinweis" Text="Fahrt zur Ladestelle" FontSize="14" Foreground="#FFB547" Margin="0,6,0,0" Visibility="Collapsed"/>
                  </StackPanel>
                </Grid>
                """)
        },
        ["cockpit"] = new Modul
        {
            Name = "cockpit", Anker = "unten", Fenster = NeuesFenster("""
                <Canvas Width="720" Height="296">
                  <Polygon Points="18,158 96,62 624,62 702,158 624,250 96,250" Fill="#E60B0C10" Stroke="#E8262B" StrokeThickness="2" StrokeLineJoin="Round" Effect="{StaticResource Glut}"/>
                  <Polygon x:Name="LeuchtenFlaeche" Points="212,248 508,248 482,292 238,292" Fill="#E60B0C10" Stroke="#E8262B" StrokeThickness="1.5" StrokeLineJoin="Round" Effect="{StaticResource Glut}"/>

                  <Ellipse Canvas.Left="236" Canvas.Top="16" Width="248" Height="248" Stroke="#6A161B" StrokeThickness="2" Effect="{StaticResource Glut}">
                    <Ellipse.Fill>
                      <RadialGradientBrush><GradientStop Color="#FF17181D" Offset="0"/><GradientStop Color="#FF08090B" Offset="1"/></RadialGradientBrush>
                    </Ellipse.Fill>
                  </Ellipse>
                  <Path x:Name="SkalaSpur" Stroke="#3C1215" StrokeThickness="11"/>
                  <Path x:Name="SkalaStriche" Stroke="#70FFFFFF" StrokeThickness="2"/>
                  <Path x:Name="TempoBogen" Stroke="#FF2B2B" StrokeThickness="11" Effect="{StaticResource Glut}"/>
                  <Path x:Name="DrehzahlSpur" Stroke="#22FFFFFF" StrokeThickness="3"/>
                  <Path x:Name="DrehzahlBogen" Stroke="#E6E9EE" StrokeThickness="3"/>
                  <Grid Canvas.Left="236" Canvas.Top="16" Width="248" Height="248">
                    <StackPanel VerticalAlignment="Center" HorizontalAlignment="Center" Margin="0,8,0,0">
                      <TextBlock x:Name="Tempo" Text="0" FontSize="74" FontWeight="Bold" HorizontalAlignment="Center"
                                 LineHeight="70" LineStackingStrategy="BlockLineHeight"/>
                      <TextBlock x:Name="TempoEinheit" Text="KM/H" FontSize="18" FontWeight="SemiBold" HorizontalAlignment="Center" Margin="0,2,0,0"/>
                      <TextBlock x:Name="Gang" Text="N" FontSize="34" FontWeight="Bold" HorizontalAlignment="Center" Margin="0,6,0,0"/>
                    </StackPanel>
                  </Grid>

                  <StackPanel Canvas.Left="90" Canvas.Top="88" Width="140">
                    <Path Style="{StaticResource Ikon}" Data="M5,20 V5 A1,1 0 0 1 6,4 H12 A1,1 0 0 1 13,5 V20 M3.5,20 H14.5 M7,7.5 H11 V11 H7 Z M13,9 H15 A1.5,1.5 0 0 1 16.5,10.5 V16 A1.5,1.5 0 0 0 19.5,16 V8.5 L17.5,6.5" HorizontalAlignment="Center"/>
                    <TextBlock x:Name="CReichweite" FontSize="24" FontWeight="SemiBold" HorizontalAlignment="Center" Margin="0,5,0,9"/>
                    <Border Height="7" CornerRadius="3.5" Background="#2A2C33">
                      <Grid x:Name="TankBalken">
                        <Grid.ColumnDefinitions><ColumnDefinition Width="0*"/><ColumnDefinition Width="1*"/></Grid.ColumnDefinitions>
                        <Border x:Name="TankFuellung" CornerRadius="3.5" Background="#F2F4F7"/>
                      </Grid>
                    </Border>
                    <TextBlock x:Name="TankInfo" FontSize="13" Foreground="#9AA3AE" HorizontalAlignment="Center" Margin="0,7,0,0"/>
                  </StackPanel>

                  <StackPanel Canvas.Left="490" Canvas.Top="88" Width="140">
                    <Path x:Name="TempomatIkon" Style="{StaticResource Ikon}" Data="M4.5,17 A8.5,8.5 0 1 1 19.5,17 M12,13.5 L16,9" HorizontalAlignment="Center"/>
                    <TextBlock x:Name="TempomatWert" FontSize="24" FontWeight="SemiBold" HorizontalAlignment="Center" Margin="0,5,0,7"/>
                    <Grid>
                      <Grid.ColumnDefinitions><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
                      <Grid.RowDefinitions><RowDefinition/><RowDefinition/></Grid.RowDefinitions>
                      <TextBlock Text="Pause" FontSize="13" Foreground="#9AA3AE"/>
                      <TextBlock x:Name="CPause" Grid.Column="1" FontSize="13" FontWeight="SemiBold"/>
                      <TextBlock Grid.Row="1" Text="Schaden" FontSize="13" Foreground="#9AA3AE" Margin="0,3,0,0"/>
                      <TextBlock x:Name="CSchaden" Grid.Row="1" Grid.Column="1" FontSize="13" FontWeight="SemiBold" Margin="0,3,0,0"/>
                    </Grid>
                  </StackPanel>

                  <Grid x:Name="LeuchtenReihe" Canvas.Left="212" Canvas.Top="256" Width="296" Height="30">
                    <StackPanel Orientation="Horizontal" HorizontalAlignment="Center" VerticalAlignment="Center">
                      <Path x:Name="LBlinkL"   Style="{StaticResource Ikon}" Data="M3,12 L10,5 V9 H20 V15 H10 V19 Z" StrokeThickness="0" Fill="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LAbblend"  Style="{StaticResource Ikon}" Data="M14,6 C19,6 21,9 21,12 C21,15 19,18 14,18 Z M10.5,7.5 L3,9.5 M10.5,11.5 L3,13.5 M10.5,15.5 L3,17.5" Stroke="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LFern"     Style="{StaticResource Ikon}" Data="M14,6 C19,6 21,9 21,12 C21,15 19,18 14,18 Z M10.5,8 H3 M10.5,12 H3 M10.5,16 H3" Stroke="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LPark"     Style="{StaticResource Ikon}" Data="M12,5 A7,7 0 1 1 11.99,5 Z M10,15.5 V8.5 H13 A2,2 0 0 1 13,12.5 H10 M4,7 A9.5,9.5 0 0 0 4,17 M20,7 A9.5,9.5 0 0 1 20,17" Stroke="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LRetarder" Style="{StaticResource Ikon}" Data="M4,4.5 H20 V19.5 H4 Z M9,16.5 V7.5 H13 A2.25,2.25 0 0 1 13,12 H9 M12.5,12 L15.5,16.5" Stroke="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LWarnung"  Style="{StaticResource Ikon}" Data="M12,3.5 L21,19.5 H3 Z M12,9.5 V14 M12,16.8 V17" Stroke="#40FFFFFF" Margin="0,0,10,0"/>
                      <Path x:Name="LBlinkR"   Style="{StaticResource Ikon}" Data="M21,12 L14,5 V9 H4 V15 H14 V19 Z" StrokeThickness="0" Fill="#40FFFFFF"/>
                    </StackPanel>
                  </Grid>
                </Canvas>
                """)
        },
        ["navi"] = new Modul
        {
            Name = "navi", Anker = "untenrechts", Fenster = NeuesFenster("""
                <Grid Width="360">
                  <Border Style="{StaticResource Karte}"/>
                  <StackPanel Margin="14,13,14,14">
                    <DockPanel>
                      <Path DockPanel.Dock="Left" Style="{StaticResource Ikon}" Stroke="#FF2B2B" Data="M3,6.5 L9,4.5 L15,6.5 L21,4.5 V17.5 L15,19.5 L9,17.5 L3,19.5 Z M9,4.5 V17.5 M15,6.5 V19.5"/>
                      <TextBlock x:Name="NaviUhr" DockPanel.Dock="Right" FontSize="20" FontWeight="SemiBold" VerticalAlignment="Center"/>
                      <TextBlock Text="Navigation" FontSize="18" FontWeight="SemiBold" Margin="10,0,0,0" VerticalAlignment="Center"/>
                    </DockPanel>
                    <Grid x:Name="KartenBereich" Height="150" Margin="0,10,0,0">
                      <Border Background="#D0050608" CornerRadius="3" BorderBrush="#30FFFFFF" BorderThickness="1"/>
                      <Canvas x:Name="KarteFlaeche" Width="332" Height="150" ClipToBounds="True">
                        <Path x:Name="KarteGitter" Stroke="#16FFFFFF" StrokeThickness="1"/>
                        <Canvas x:Name="Kacheln"/>
                        <Polyline x:Name="Spur" StrokeThickness="8" StrokeLineJoin="Round" StrokeStartLineCap="Round" StrokeEndLineCap="Round" Effect="{StaticResource Glut}">
                          <Polyline.Stroke>
                            <LinearGradientBrush StartPoint="0.5,0" EndPoint="0.5,1">
                              <GradientStop Color="#FFB020" Offset="0"/><GradientStop Color="#E8262B" Offset="1"/>
                            </LinearGradientBrush>
                          </Polyline.Stroke>
                        </Polyline>
                        <Polyline x:Name="SpurKern" Stroke="#FFE07A" StrokeThickness="2" StrokeLineJoin="Round"/>
                        <Grid x:Name="ZielMarke" Width="20" Height="20" Visibility="Collapsed">
                          <Ellipse Fill="#FF2B2B" Stroke="White" StrokeThickness="2.5" Effect="{StaticResource Glut}"/>
                        </Grid>
                        <Path x:Name="ZielPfeil" Data="M9,0 L-7,-8 L-3,0 L-7,8 Z" Fill="#FF2B2B" Stroke="White" StrokeThickness="1.2"
                              Visibility="Collapsed" Effect="{StaticResource Glut}">
                          <Path.RenderTransform><RotateTransform x:Name="ZielDreh"/></Path.RenderTransform>
                        </Path>
                        <Path Canvas.Left="166" Canvas.Top="92" Fill="#3BA0FF" Stroke="#D8ECFF" StrokeThickness="1"
                              Data="M0,-13 L9,9 L0,4 L-9,9 Z" Effect="{StaticResource GlutBlau}"/>
                      </Canvas>
                      <Grid x:Name="NaviLimit" Width="50" Height="50" HorizontalAlignment="Right" VerticalAlignment="Bottom" Margin="0,0,9,9">
                        <Ellipse Fill="White" Stroke="#E3262B" StrokeThickness="6"/>
                        <TextBlock x:Name="NaviLimitText" FontSize="18" FontWeight="Bold" Foreground="#111111" HorizontalAlignment="Center" VerticalAlignment="Center"/>
                      </Grid>
                    </Grid>
                    <Grid x:Name="NaviZeile" Margin="0,10,0,0">
                      <Grid.ColumnDefinitions><ColumnDefinition Width="*"/><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
                      <StackPanel>
                        <TextBlock Text="Restweg" FontSize="13" Foreground="#9AA3AE"/>
                        <TextBlock x:Name="NRestweg" FontSize="18" FontWeight="SemiBold"/>
                      </StackPanel>
                      <StackPanel Grid.Column="1">
                        <TextBlock Text="Fahrzeit" FontSize="13" Foreground="#9AA3AE"/>
                        <TextBlock x:Name="NFahrzeit" FontSize="18" FontWeight="SemiBold"/>
                      </StackPanel>
                      <StackPanel Grid.Column="2" HorizontalAlignment="Right">
                        <TextBlock Text="Ankunft" FontSize="13" Foreground="#9AA3AE" HorizontalAlignment="Right"/>
                        <TextBlock x:Name="NAnkunft" FontSize="18" FontWeight="SemiBold" HorizontalAlignment="Right"/>
                      </StackPanel>
                    </Grid>
                    <TextBlock x:Name="KeinZiel" Text="Kein Ziel im Navi" FontSize="15" Foreground="#9AA3AE" Margin="0,10,0,0" Visibility="Collapsed"/>
                  </StackPanel>
                </Grid>
                """)
        },
    };

    /// <summary>Meldet eine gedrückte Tastenkombination.</summary>
    public event Action<int>? TasteGedrueckt;

    /// <summary>Meldet, dass sich die Verbindung zum Spiel geändert hat.</summary>
    public event Action? ZustandGeaendert;

    // Gefundene Elemente, nach Name
    private readonly Dictionary<string, object> elemente = [];
    /// <summary>
    /// Scale for the top bar and for the three bottom windows. Both are recomputed by
    /// EinstellungenAnwenden in the constructor before any window is shown.
    /// </summary>
    private double skalaOben = 1, skalaUnten = 0.65;

    // Färben
    private readonly RotateTransform verlaufDrehung = new(0, 0.5, 0.5);
    /// <summary>
    /// A single effect instance is placed into the "Glut" resource of every window. Changing its
    /// Color in FarbenBewegen therefore recolours the glow everywhere at once.
    /// </summary>
    private readonly DropShadowEffect glut = new()
    {
        BlurRadius = 18, ShadowDepth = 0, Opacity = 0.85, Color = Color.FromRgb(255, 30, 30)
    };
    /// <summary>
    /// Accent colours parsed from the settings. After FarbenAnwenden the list holds at least one
    /// colour, because invalid entries are dropped and an empty result falls back to
    /// StandardFarben.
    /// </summary>
    private List<Color> farben = [];

    /// <summary>
    /// Also sets up the rotation shared by all gradient brushes. It must run on the UI thread,
    /// because it builds windows and a DispatcherTimer.
    /// </summary>
    public Overlay(Einstellungen einst, ScsTelemetrie tele, bool vorschau = false)
    {
        this.einst = einst;
        Tele = tele;
        this.vorschau = vorschau;

        foreach (var f in module.Values)
        {
            // Each module gets its own helper around its window. Only the bar's helper later
            // receives key combinations and a Freigeben call.
            f.Hilfe = new OverlayFenster(f.Fenster);
            f.Hilfe.Durchklickbar();
            // The windows use SizeToContent, so their size changes whenever text or scale changes.
            // Re-running Positionieren on each change keeps the bar centred and the corner windows
            // on their edges.
            f.Fenster.SizeChanged += (_, _) => Positionieren(f);
        }

        var leiste = module["leiste"].Hilfe!;
        // Key events from the bar's helper are passed on with their id unchanged, so subscribers
        // see the ids 1 and 2 used in the registrations below.
        leiste.TasteGedrueckt += id => TasteGedrueckt?.Invoke(id);
        if (!vorschau)
        {
            // The ids 1 and 2 are what TasteGedrueckt reports to subscribers. Preview instances
            // skip these registrations.
            leiste.Taste(1, 0x06, 0x77);
            leiste.Taste(2, 0x06, 0x78);
        }

        // Tacho-Skala einmalig bauen
        E<Path>("SkalaSpur").Data = Zeichnen.Bogen(360, 140, 110, TachoStart, TachoWinkel);
        // Built once, because these paths never change. Only TempoBogen and DrehzahlBogen are
        // rebuilt on each tick. The centre 360,140 is the centre of the 248-unit dial ellipse:
        // 236+124 and 16+124.
        E<Path>("SkalaStriche").Data = Zeichnen.Striche(360, 140, 92, 96, 102, TachoStart, TachoWinkel, 13, 2);
        // The scale arc has radius 110 and the rev arc radius 86. Both must match the radii
        // Aktualisieren uses, so that the moving arcs lie exactly on their tracks.
        E<Path>("DrehzahlSpur").Data = Zeichnen.Bogen(360, 140, 86, TachoStart, TachoWinkel);

        // Loads the map before the first EinstellungenAnwenden, which may call Aktualisieren and
        // therefore read karte and staedte.
        KarteLaden(StandardKartenOrdner);
        // Sets scale, position, group visibility and colours. If the overlay is switched on, this
        // already shows the windows once, before the timer runs.
        EinstellungenAnwenden();

        // At 10 updates per second, the animation steps in FarbenBewegen and the two-second front
        // check in Takt are counted in these ticks.
        takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        takt.Tick += (_, _) => Takt();
        takt.Start();
    }

    // ---------- XAML-Fenster ----------

    private static Window NeuesFenster(string inhalt)
    {
        // The $$ raw string keeps single braces literal, so XAML markup extensions survive and
        // only {{inhalt}} is inserted. Einfaerben runs over the whole text, including the shared
        // styles. The 24-unit Grid margin gives the glow room, and Position offsets it again so
        // the frames sit at the screen edges.
        var xaml = Einfaerben($$"""
            <Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                    Title="ETS2-Overlay" WindowStyle="None" AllowsTransparency="True" Background="Transparent"
                    Topmost="True" ShowInTaskbar="False" ShowActivated="False" SizeToContent="WidthAndHeight"
                    ResizeMode="NoResize" FontFamily="Bahnschrift, Segoe UI" Foreground="#F2F4F7" UseLayoutRounding="True">
              <Window.Resources>
                <DropShadowEffect x:Key="Glut" Color="#FF1E1E" BlurRadius="18" ShadowDepth="0" Opacity="0.85"/>
                <DropShadowEffect x:Key="GlutBlau" Color="#3BA0FF" BlurRadius="14" ShadowDepth="0" Opacity="0.9"/>
                <Style x:Key="Ikon" TargetType="Path">
                  <Setter Property="Width" Value="24"/>
                  <Setter Property="Height" Value="24"/>
                  <Setter Property="Stroke" Value="#F2F4F7"/>
                  <Setter Property="StrokeThickness" Value="1.8"/>
                  <Setter Property="StrokeLineJoin" Value="Round"/>
                  <Setter Property="StrokeStartLineCap" Value="Round"/>
                  <Setter Property="StrokeEndLineCap" Value="Round"/>
                  <Setter Property="VerticalAlignment" Value="Center"/>
                </Style>
                <Style x:Key="LeisteText" TargetType="TextBlock">
                  <Setter Property="FontSize" Value="20"/>
                  <Setter Property="FontWeight" Value="SemiBold"/>
                  <Setter Property="Margin" Value="9,0,0,0"/>
                  <Setter Property="VerticalAlignment" Value="Center"/>
                </Style>
                <Style x:Key="Trenner" TargetType="Rectangle">
                  <Setter Property="Width" Value="1.5"/>
                  <Setter Property="Height" Value="26"/>
                  <Setter Property="Fill" Value="#55FFFFFF"/>
                  <Setter Property="Margin" Value="20,0"/>
                </Style>
                <Style x:Key="Klein" TargetType="TextBlock">
                  <Setter Property="FontSize" Value="15"/>
                  <Setter Property="Foreground" Value="#9AA3AE"/>
                  <Setter Property="VerticalAlignment" Value="Center"/>
                </Style>
                <Style x:Key="Wert" TargetType="TextBlock">
                  <Setter Property="FontSize" Value="16"/>
                  <Setter Property="FontWeight" Value="SemiBold"/>
                  <Setter Property="TextTrimming" Value="CharacterEllipsis"/>
                  <Setter Property="VerticalAlignment" Value="Center"/>
                </Style>
                <Style x:Key="Karte" TargetType="Border">
                  <Setter Property="Background" Value="#E60B0C10"/>
                  <Setter Property="BorderBrush" Value="#E8262B"/>
                  <Setter Property="BorderThickness" Value="1.5"/>
                  <Setter Property="CornerRadius" Value="4"/>
                  <Setter Property="Effect" Value="{StaticResource Glut}"/>
                </Style>
              </Window.Resources>
              <Grid Margin="24">{{inhalt}}
              </Grid>
            </Window>
            """);
        // Parsing creates a fresh window with its own name scope, so FindName in E<T> can resolve
        // each x:Name only within the window that declares it.
        return (Window)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Turns fixed accent colours into DynamicResource references, so FarbenAnwenden can swap them
    /// later. For example, Stroke="#E8262B" becomes Stroke="{DynamicResource Akzent}". Attributes
    /// outside the listed names, such as GradientStop Color, keep their fixed colour.
    /// </summary>
    private static string Einfaerben(string x)
    {
        // Glut must be dynamic as well, otherwise replacing the "Glut" resource with the shared
        // animated effect would not reach elements already created.
        x = x.Replace("{StaticResource Glut}", "{DynamicResource Glut}");
        // Akzentrot → Akzentfarbe
        x = System.Text.RegularExpressions.Regex.Replace(
            x, "(Stroke|Fill|BorderBrush|Foreground|Value)=\"#(E8262B|FF2B2B)\"",
            "$1=\"{DynamicResource Akzent}\"");
        // The two dark reds used for the scale track and the dial rim follow the accent as its
        // darkened variant.
        x = System.Text.RegularExpressions.Regex.Replace(
            x, "(Stroke|Fill)=\"#(3C1215|6A161B)\"", "$1=\"{DynamicResource AkzentDunkel}\"");
        // The translucent red divider line in the job card follows the accent at 25 % opacity.
        x = x.Replace("Fill=\"#40FF2B2B\"", "Fill=\"{DynamicResource AkzentLeise}\"");
        return x;
    }

    // ---------- Farben ----------

    public static Color? FarbeLesen(string hex)
    {
        // Any parsing failure yields null, which FarbenAnwenden filters out.
        try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return null; }
    }

    /// <summary>
    /// Linear blend per channel, truncated to bytes and always fully opaque. For a=(255,0,0),
    /// b=(0,0,255) and t=0.25 the result is (191,0,63).
    /// </summary>
    private static Color Mischen(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// One colour gives a solid brush. Otherwise it builds a left-to-right gradient with evenly
    /// spaced stops. All gradients share verlaufDrehung, which turns about their centre, so every
    /// accent brush rotates in step.
    /// </summary>
    private Brush Pinsel(IList<Color> liste, Func<Color, Color> umwandeln)
    {
        if (liste.Count == 1) return new SolidColorBrush(umwandeln(liste[0]));

        var stops = new GradientStopCollection();
        for (var i = 0; i < liste.Count; i++)
            stops.Add(new GradientStop(umwandeln(liste[i]), (double)i / (liste.Count - 1)));

        return new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5))
        {
            RelativeTransform = verlaufDrehung,
        };
    }

    public void FarbenAnwenden()
    {
        // A null settings list counts as empty. Each entry goes through FarbeLesen, and
        // unparseable ones are skipped.
        farben = (einst.Farben ?? []).Select(FarbeLesen).Where(c => c != null).Select(c => c!.Value).ToList();
        if (farben.Count == 0)
            farben = StandardFarben.Select(h => FarbeLesen(h)!.Value).ToList();

        Brush akzent = Pinsel(farben, c => c);
        // The dark variant keeps 26 % of each channel. For example, 232 becomes 60
        // (232×0.26=60.32, truncated).
        Brush dunkel = Pinsel(farben, c => Color.FromRgb(
            (byte)(c.R * 0.26), (byte)(c.G * 0.26), (byte)(c.B * 0.26)));
        // The faint variant keeps the colour and sets alpha to 0x40.
        Brush leise = Pinsel(farben, c => Color.FromArgb(0x40, c.R, c.G, c.B));

        // With animation off, the angle is reset so gradients stay horizontal instead of freezing
        // mid-turn.
        if (!einst.FarbenBewegen) verlaufDrehung.Angle = 0;
        // The glow starts at the first colour. FarbenBewegen then fades it through the list.
        glut.Color = farben[0];

        // New brush objects are written into every window's resources. Each DynamicResource
        // reference picks them up without rebuilding the XAML.
        foreach (Modul m in module.Values)
        {
            m.Fenster.Resources["Akzent"] = akzent;
            m.Fenster.Resources["AkzentDunkel"] = dunkel;
            m.Fenster.Resources["AkzentLeise"] = leise;
            m.Fenster.Resources["Glut"] = glut;
        }
    }

    /// <summary>
    /// Position within the colour list, running from 0 up to farben.Count. The integer part selects
    /// the current colour and the fraction is the blend towards the next one.
    /// </summary>
    private double farbPhase;

    private void FarbenBewegen()
    {
        // Runs only when animation is on and at least two colours exist; with a single colour
        // there is nothing to blend.
        if (!einst.FarbenBewegen || farben.Count < 2) return;
        // 4° per tick, so a full turn of all gradients takes 90 ticks, about nine seconds.
        verlaufDrehung.Angle = (verlaufDrehung.Angle + 4) % 360;
        // 0.02 per tick means 50 ticks, about five seconds, per step from one colour to the next.
        farbPhase = (farbPhase + 0.02) % farben.Count;
        var i = (int)farbPhase;
        // With three colours and farbPhase 2.5, i is 2 and the glow is halfway between colour 2
        // and colour 0, wrapping back to the start.
        glut.Color = Mischen(farben[i], farben[(i + 1) % farben.Count], farbPhase - i);
    }

    // ---------- Elemente aus den Fenstern holen ----------

    private T E<T>(string name) where T : class
    {
        // Lookups are cached, so FindName runs across the windows only the first time a name is
        // used.
        if (elemente.TryGetValue(name, out object? alt)) return (T)alt;
        foreach (var m in module.Values)
        {
            // Names are expected to be unique across all four windows. The first window whose
            // FindName succeeds supplies the element.
            var e = m.Fenster.FindName(name);
            if (e != null) { elemente[name] = e; return (T)e; }
        }
        // A missing name throws here. A wrong type throws on the cast. During ticks, Takt catches
        // and logs both.
        throw new InvalidOperationException("Element fehlt: " + name);
    }

    private TextBlock TB(string n) => E<TextBlock>(n);

    // ---------- Einstellungen & Anzeige ----------

    public static string[] BildschirmNamen() => Screen.AllScreens
        .Select((s, i) => $"Bildschirm {i + 1}: {s.Bounds.Width}×{s.Bounds.Height}" +
                          (s.Primary ? " (Haupt)" : ""))
        .ToArray();

    public void EinstellungenAnwenden()
    {
        // Ziel-Bildschirm
        Screen screen = Screen.PrimaryScreen!;
        // Bildschirm is 1-based. Zero or an index beyond the connected screens falls back to the
        // primary screen.
        var alle = Screen.AllScreens;
        if (einst.Bildschirm >= 1 && einst.Bildschirm <= alle.Length)
            screen = alle[einst.Bildschirm - 1];

        // Ratio of the primary screen's pixel width to the WPF logical width. Screen bounds are in
        // pixels and window positions are in WPF units. For example, 2560 px over 1706.67 units
        // gives 1.5.
        double dpi = Screen.PrimaryScreen!.Bounds.Width / SystemParameters.PrimaryScreenWidth;
        flaeche = vorschau
            ? new Rect(0, 0, 1920, 1080)
            : new Rect(screen.Bounds.X / dpi, screen.Bounds.Y / dpi,
                       screen.Bounds.Width / dpi, screen.Bounds.Height / dpi);

        // Bezugsgröße: Höhe des Bildschirms, auf den 1080p ausgelegt ist
        double basis = flaeche.Height / 1080.0;
        // Layout is designed for a height of 1080. A 1440-unit-high area gives a base of 1.333,
        // which the user size factors then multiply.
        skalaOben = basis * einst.GroesseOben;
        skalaUnten = basis * einst.GroesseUnten;

        foreach (Modul m in module.Values)
        {
            double s = m.Anker == "oben" ? skalaOben : skalaUnten;
            ((FrameworkElement)m.Fenster.Content).LayoutTransform = new ScaleTransform(s, s);
            m.Fenster.Opacity = einst.Deckkraft;
            // Hidden windows are skipped. ModulZeigen positions a window when it shows it.
            if (m.Fenster.IsVisible) Positionieren(m);
        }

        // Collapsed groups take no room, so the bar polygon, bound to the content width, shrinks
        // with them. The GruppeZiel setting is applied again on each tick.
        Sichtbar(E<FrameworkElement>("GruppeUhr"), einst.LeisteUhr);
        Sichtbar(E<FrameworkElement>("GruppeLkw"), einst.LeisteLkw);
        Sichtbar(E<FrameworkElement>("GruppeFracht"), einst.LeisteFracht);
        Sichtbar(E<FrameworkElement>("GruppeZiel"), einst.LeisteZiel);
        Sichtbar(E<FrameworkElement>("GruppeZeit"), einst.LeisteZeit);
        Sichtbar(E<FrameworkElement>("LeuchtenFlaeche"), einst.Kontrollleuchten);
        Sichtbar(E<FrameworkElement>("LeuchtenReihe"), einst.Kontrollleuchten);
        Sichtbar(E<FrameworkElement>("KartenBereich"), einst.Minimap);
        FarbenAnwenden();

        // When off, every window is hidden, and Takt no longer calls Aktualisieren, so they stay
        // hidden until the settings change.
        if (!einst.OverlayAn)
        {
            foreach (Modul m in module.Values) m.Fenster.Hide();
        }
        else
        {
            Aktualisieren();
        }
    }

    private static void Sichtbar(FrameworkElement el, bool an) =>
        el.Visibility = an ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// w and h include the transparent 24-unit margin, scaled by s. Subtracting rand pushes that
    /// margin past the edge. In a 1920×1080 area with s=1 and a 1000-wide bar, "oben" gives (460,
    /// −24). The corner windows get 22·s back and sit 22 units inside the edge.
    /// </summary>
    private Point Position(string anker, double w, double h)
    {
        double s = anker == "oben" ? skalaOben : skalaUnten;
        double rand = 24 * s;
        double x = flaeche.X, y = flaeche.Y, breite = flaeche.Width, hoehe = flaeche.Height;
        return anker switch
        {
            "oben" => new Point(x + (breite - w) / 2, y - rand),
            "untenlinks" => new Point(x - rand + 22 * s, y + hoehe - h + rand - 22 * s),
            "unten" => new Point(x + (breite - w) / 2, y + hoehe - h + rand - 6 * s),
            _ => new Point(x + breite - w + rand - 22 * s, y + hoehe - h + rand - 22 * s),
        };
    }

    /// <summary>
    /// Uses ActualWidth and ActualHeight, so it is only meaningful once the window has been laid
    /// out after Show.
    /// </summary>
    private void Positionieren(Modul m)
    {
        if (vorschau)
        {
            // In preview mode the windows stay shown and laid out but far outside the desktop.
            m.Fenster.Left = -10000;
            m.Fenster.Top = 0;
            return;
        }
        Point p = Position(m.Anker, m.Fenster.ActualWidth, m.Fenster.ActualHeight);
        m.Fenster.Left = p.X;
        m.Fenster.Top = p.Y;
    }

    /// <summary>
    /// Per-module switches from the settings. An unknown module name is always allowed.
    /// </summary>
    private bool Erlaubt(string name) => name switch
    {
        "leiste" => einst.Leiste,
        "auftrag" => einst.Auftrag,
        "cockpit" => einst.Cockpit,
        "navi" => einst.Navi,
        _ => true,
    };

    /// <summary>
    /// The requested state counts only if the overlay and this module are both switched on. Show or
    /// Hide runs only when the state actually changes, so repeated ticks cost nothing.
    /// </summary>
    private void ModulZeigen(string name, bool an)
    {
        Modul m = module[name];
        an = an && einst.OverlayAn && Erlaubt(name);
        if (an && !m.Fenster.IsVisible)
        {
            // The window is positioned after Show because its size is known only once it has been
            // laid out.
            m.Fenster.Show();
            Positionieren(m);
        }
        else if (!an && m.Fenster.IsVisible) m.Fenster.Hide();
    }

    // ---------- Karte ----------

    public KartenInfo? Karte => karte;

    /// <summary>
    /// Lädt die Navi-Karte (Infos und Städte) aus einem Ordner und verwirft die geladenen Kacheln.
    /// </summary>
    public void KarteLaden(string ordner)
    {
        // Images are taken off the tile canvas before the cache is cleared. Otherwise tiles of the
        // previous map would remain drawn. Null entries mark tiles with no file.
        foreach (Image? img in kachelCache.Values)
            if (img != null) E<Canvas>("Kacheln").Children.Remove(img);
        kachelCache.Clear();
        karte = null;
        staedte = [];
        // The folder is kept even if loading fails, and KachelnAktualisieren later reads tile
        // files from it.
        kartenOrdner = ordner;
        try
        {
            var info = System.IO.Path.Combine(ordner, "karte.json");
            // Without karte.json, karte stays null and the minimap falls back to the grid.
            if (!File.Exists(info)) return;
            // A JSON document of literal null also leaves karte null.
            karte = System.Text.Json.JsonSerializer.Deserialize<KartenInfo>(File.ReadAllText(info));
            var sta = System.IO.Path.Combine(ordner, "staedte.json");
            // The city list is optional. Without it, ZielZeichnen finds no destination and hides
            // marker and arrow.
            if (File.Exists(sta))
                foreach (Stadt s in System.Text.Json.JsonSerializer.Deserialize<List<Stadt>>(File.ReadAllText(sta))!)
                    staedte[s.id] = s;
        }
        catch { karte = null; }
    }

    // Bilder, die schon im Speicher liegen, pro Kachel-Name
    private readonly Dictionary<string, Image?> kachelCache = [];

    /// <summary>
    /// Keeps a window of tiles around the player and loads the 3×3 block centred on the tile under
    /// world position (wx, wz). Tiles are placed in the canvas's pixel space, and the canvas
    /// RenderTransform maps that space into the view.
    /// </summary>
    private void KachelnAktualisieren(double wx, double wz)
    {
        // Side length of one tile in world units: kachel pixels multiplied by mpp.
        double seite = karte!.kachel * karte.mpp;
        // Floor keeps negative offsets correct: an offset of −0.5 tiles gives index −1 rather than
        // 0. With side 1024 and wx−x0 = 3000, mx is 2.
        int mx = (int)Math.Floor((wx - karte.x0) / seite);
        int mz = (int)Math.Floor((wz - karte.z0) / seite);

        var kacheln = E<Canvas>("Kacheln");
        // The keys are copied first because entries are removed during the loop. Anything more
        // than two tiles away on either axis is dropped, so at most 5×5 entries remain. Stepping
        // back one tile reuses cached images.
        foreach (var key in kachelCache.Keys.ToList())
        {
            var p = key.Split('_');
            // Keys look like "-1_2". Splitting on '_' leaves the minus sign with the number, so
            // int.Parse reads both indices.
            if (Math.Abs(int.Parse(p[0]) - mx) > 2 || Math.Abs(int.Parse(p[1]) - mz) > 2)
            {
                if (kachelCache[key] != null) kacheln.Children.Remove(kachelCache[key]);
                kachelCache.Remove(key);
            }
        }

        for (int tx = mx - 1; tx <= mx + 1; tx++)
            for (int tz = mz - 1; tz <= mz + 1; tz++)
            {
                string key = $"{tx}_{tz}";
                // Cached null entries are skipped too, so a missing file is not checked again on
                // every tick.
                if (kachelCache.ContainsKey(key)) continue;
                var datei = System.IO.Path.Combine(kartenOrdner, "kacheln", key + ".png");
                Image? img = null;
                if (File.Exists(datei))
                {
                    var bild = new BitmapImage();
                    bild.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open,
                    // and the bitmap can then be frozen.
                    bild.CacheOption = BitmapCacheOption.OnLoad;
                    bild.UriSource = new Uri(datei);
                    bild.EndInit();
                    bild.Freeze();
                    img = new Image { Source = bild, Width = karte.kachel, Height = karte.kachel };
                    // Tile (2,3) with a 256-pixel kachel sits at 512,768 in canvas pixels.
                    Canvas.SetLeft(img, tx * karte.kachel);
                    Canvas.SetTop(img, tz * karte.kachel);
                    kacheln.Children.Add(img);
                }
                // Stores null when no file exists. This marks the tile as checked, and removal
                // code must test for it.
                kachelCache[key] = img;
            }
    }

    // ---------- Aktualisierung ----------

    private void Takt()
    {
        // Exceptions are logged rather than thrown, so a single failing update does not stop the
        // timer.
        try
        {
            if (einst.OverlayAn)
            {
                Aktualisieren();
                // Colour animation advances only while the overlay is on.
                FarbenBewegen();
            }
            if (++zaehler % 20 == 0) // alle zwei Sekunden nach vorne holen
                foreach (Modul m in module.Values)
                    if (m.Fenster.IsVisible) m.Hilfe!.NachVorne();
        }
        catch (Exception ex) { Protokoll.Fehler(ex); }
    }

    /// <summary>
    /// Negative values become 0. 135.7 minutes gives "2h 15min", and 45 gives "45min".
    /// </summary>
    private static string Dauer(double minuten)
    {
        if (minuten < 0) minuten = 0;
        int h = (int)Math.Floor(minuten / 60), m = (int)Math.Floor(minuten % 60);
        return h > 0 ? $"{h}h {m:00}min" : $"{m}min";
    }

    /// <summary>
    /// Game time in whole minutes, with 1440 minutes per day. The weekday is prepended only if
    /// bezug is 0 or more and falls on a different day. For m=1530 and bezug=m+1440 the days are 1
    /// and 2, so the result is "Di 01:30".
    /// </summary>
    private static string Uhr(double spielMinuten, double bezug = -1)
    {
        long m = (long)Math.Floor(spielMinuten);
        string zeit = $"{(m % 1440) / 60:00}:{m % 60:00}";
        // bezug −1 never adds a weekday. The bar passes zeit+1440 and so always gets one.
        return bezug >= 0 && m / 1440 != (long)Math.Floor(bezug) / 1440
            ? Tage[(m / 1440) % 7] + " " + zeit : zeit;
    }

    /// <summary>
    /// Converts metres to kilometres and applies faktor. Below 10 it shows one decimal, otherwise
    /// whole numbers with German grouping: 8432 m gives "8,4 km" and 1234567 m gives "1.235 km".
    /// </summary>
    private static string Weg(double meter, double faktor, string einheit)
    {
        double v = meter / 1000 * faktor;
        return v < 10 ? v.ToString("0.0", De) + " " + einheit : v.ToString("N0", De) + " " + einheit;
    }

    /// <summary>
    /// Uses two star columns as a fill bar. An anteil of 0.42 gives 0.42* and 0.58*. NaN counts as
    /// 0, and values outside 0–1 are clamped.
    /// </summary>
    private static void Balken(Grid g, double anteil)
    {
        if (double.IsNaN(anteil)) anteil = 0;
        double a = Math.Clamp(anteil, 0, 1);
        g.ColumnDefinitions[0].Width = new GridLength(a, GridUnitType.Star);
        g.ColumnDefinitions[1].Width = new GridLength(1 - a, GridUnitType.Star);
    }

    /// <summary>
    /// The turn-signal arrows are filled shapes with StrokeThickness 0, while the other lamps are
    /// outlines. The thickness decides whether Fill or Stroke takes the colour. The Aus brush marks
    /// an unlit lamp.
    /// </summary>
    private void Leuchte(string name, bool an, Brush farbe)
    {
        Shape s = E<Shape>(name);
        Brush b = an ? farbe : Aus;
        if (s.StrokeThickness == 0) s.Fill = b; else s.Stroke = b;
    }

    /// <summary>
    /// Assigns only when the string differs, so unchanged values cause no property update on each
    /// tick.
    /// </summary>
    private void Text(string name, string text)
    {
        TextBlock t = TB(name);
        if (t.Text != text) t.Text = text;
    }

    /// <summary>Liest die Telemetrie und aktualisiert alle Module in einem Aufwasch.</summary>
    public void Aktualisieren()
    {
        var t = Tele;
        // Lesen must come first, because all later accessor calls read what it fetched. Its result
        // is the connection state.
        bool verbunden = t.Lesen();
        if (verbunden != Verbunden)
        {
            Verbunden = verbunden;
            ZustandGeaendert?.Invoke();
        }
        // While disconnected, the bar shows only the waiting notice and the other three windows
        // are hidden. The method returns before reading any values.
        if (!verbunden)
        {
            E<FrameworkElement>("Leiste").Visibility = Visibility.Collapsed;
            E<FrameworkElement>("Warten").Visibility = Visibility.Visible;
            ModulZeigen("leiste", true);
            foreach (var m in new[] { "auftrag", "cockpit", "navi" }) ModulZeigen(m, false);
            return;
        }
        E<FrameworkElement>("Leiste").Visibility = Visibility.Visible;
        E<FrameworkElement>("Warten").Visibility = Visibility.Collapsed;

        // ---------- Grundwerte ----------
        bool us = t.UInt(52) == 2;
        double tempoFaktor = us ? 2.23694 : 3.6;   // m/s → mph bzw. km/h
        double faktor = us ? 0.621371 : 1;          // km → mi
        // Distances, speeds, unit labels and currency all switch on the same us flag.
        string einheitKm = us ? "mi" : "km";

        double zeit = t.UInt(64);                   // Spielzeit in Minuten
        double restweg = t.F(1060);
        double fahrzeitSek = t.F(1064);
        // A remaining distance of 50 or less counts as no route. For example, 30 hides the route
        // row and shows "Kein Ziel im Navi".
        bool hatZiel = restweg > 50;
        // Arrival in game minutes: at zeit 600 with 5400 seconds of driving left, the arrival is
        // 690.
        double ankunft = zeit + fahrzeitSek / 60;
        // Scaled by 1000 so that Weg's division by 1000 gives back the raw value.
        string reichweite = Weg(t.F(1008) * 1000f, faktor, einheitKm);
        // Abs shows reversing as a positive speed. 25 m/s × 3.6 gives 90.
        double tempo = Math.Round(Math.Abs(t.F(948)) * tempoFaktor);
        // A limit of 0 counts as no limit, which suppresses the speeding colour and hides the
        // limit sign.
        double limit = Math.Round(t.F(1068) * tempoFaktor);

        string fracht = t.S(2620, 64);
        // A job counts only when the flag is set and the cargo name is not empty.
        bool auftrag = t.Bool(4300) && fracht != "";
        uint frist = t.UInt(88);
        // A deadline of 0 or uint.MaxValue is treated as no deadline.
        bool mitFrist = auftrag && frist != 0 && frist != uint.MaxValue;

        // ---------- Leiste ----------
        ModulZeigen("leiste", true);
        // Trim removes the joining space if one of the two parts is empty.
        Text("Marke", (t.S(2364, 64) + " " + t.S(2492, 64)).Trim().ToUpper());
        E<Run>("LogoA").Text = us ? "AT" : "ETS";
        E<Run>("LogoB").Text = us ? "S" : "2";
        Text("LeisteUhr", Uhr(zeit, zeit + 1440));
        Text("LeisteFracht", auftrag ? fracht : "Kein Auftrag");
        TB("LeisteFracht").Foreground = auftrag ? Weiß : Grau;
        string ziel = t.S(2748, 64);
        // Only overrides the group when the setting is on. Otherwise the collapse from
        // EinstellungenAnwenden stays in force.
        if (einst.LeisteZiel) Sichtbar(E<FrameworkElement>("GruppeZiel"), auftrag && ziel != "");
        Text("LeisteZiel", ziel);
        if (!mitFrist)
        {
            Text("LeisteZeit", "—"); TB("LeisteZeit").Foreground = Grau;
        }
        else
        {
            // With frist 900 and zeit 800, 100 minutes remain, shown as "1h 40min" in yellow. If
            // the route arrival is 950, it is shown in red instead, because the truck would arrive
            // after the deadline.
            double verbleibend = frist - zeit;
            if (verbleibend < 0) { Text("LeisteZeit", "überfällig"); TB("LeisteZeit").Foreground = Rot; }
            else
            {
                Text("LeisteZeit", Dauer(verbleibend));
                TB("LeisteZeit").Foreground =
                    hatZiel && ankunft > frist ? Rot : verbleibend < 120 ? Gelb : Weiß;
            }
        }

        // ---------- Cockpit ----------
        ModulZeigen("cockpit", true);
        Text("Tempo", tempo.ToString(De));
        // Red only beyond a 2-unit tolerance: with a limit of 80, 83 is red and 82 is white.
        TB("Tempo").Foreground = limit > 0 && tempo > limit + 2 ? Rot : Weiß;
        Text("TempoEinheit", us ? "MPH" : "KM/H");
        // The arc fills its 270° at 130 km/h or 80 mph, and higher speeds stay at full. 65 km/h
        // fills 135°.
        double endTempo = us ? 80 : 130;
        E<Path>("TempoBogen").Data = Zeichnen.Bogen(360, 140, 110, TachoStart,
            TachoWinkel * Math.Min(1, tempo / endTempo));
        double drehzahl = t.F(952), drehzMax = t.F(740);
        // With no valid maximum the arc is emptied. Beyond 85 % of the maximum it turns red.
        E<Path>("DrehzahlBogen").Data = drehzMax > 0
            ? Zeichnen.Bogen(360, 140, 86, TachoStart, TachoWinkel * Math.Min(1, drehzahl / drehzMax))
            : Geometry.Empty;
        E<Path>("DrehzahlBogen").Stroke = drehzMax > 0 && drehzahl / drehzMax > 0.85 ? Rot : Weiß;

        int gang = t.Int(508);
        bool automatik = t.S(3196, 16) is "automatic" or "arcade";
        // 0 shows "N" and −2 shows "R2". A forward gear gets a "D" prefix for the automatic and
        // arcade modes, so 7 becomes "D7".
        Text("Gang", gang <= 0 ? (gang < 0 ? "R" + Math.Abs(gang) : "N") : automatik ? "D" + gang : gang.ToString());

        double tankL = t.F(704);
        // An empty or zero capacity gives a fill of 0 instead of dividing by zero.
        double anteil = tankL > 0 ? t.F(1000) / tankL : 0;
        Balken(E<Grid>("TankBalken"), anteil);
        // Red when the flag is set or the fill is under 15 %, yellow under 30 %.
        E<Border>("TankFuellung").Background = t.Bool(1570) || anteil < 0.15 ? Rot : anteil < 0.3 ? Gelb : Weiß;
        Text("CReichweite", reichweite);
        double l100 = t.F(1004) * 100f;
        // The consumption part is added only when the value is positive. A fill of 0.476 shows "48
        // %".
        Text("TankInfo", l100 > 0 ? $"{anteil * 100:0} %  ·  {l100.ToString("0.0", De)} l/100 km"
                                  : $"{anteil * 100:0} %");

        // With the flag set, the stored speed is converted by the same factor as the speedometer.
        // Otherwise "AUS" is shown in grey.
        if (t.Bool(1589))
        {
            Text("TempomatWert", Math.Round(t.F(988) * tempoFaktor) + " " + (us ? "mph" : "km/h"));
            TB("TempomatWert").Foreground = Weiß;
            E<Path>("TempomatIkon").Stroke = Grün;
        }
        else { Text("TempomatWert", "AUS"); TB("TempomatWert").Foreground = Grau; E<Path>("TempomatIkon").Stroke = Grau; }

        int bis = t.Int(500);
        // Values of 0 or less show "jetzt". Red under 60 minutes, yellow under 120.
        Text("CPause", bis <= 0 ? "jetzt" : Dauer(bis));
        TB("CPause").Foreground = bis < 60 ? Rot : bis < 120 ? Gelb : Weiß;

        // The highest of the five values is shown. 0.123 gives "12 %" in yellow, and 0.2 or more
        // is red.
        double schaden = new[] { 1036, 1040, 1044, 1048, 1052 }
            .Max(o => t.F(o));
        Text("CSchaden", (schaden * 100).ToString("0") + " %");
        TB("CSchaden").Foreground = schaden >= 0.2 ? Rot : schaden >= 0.08 ? Gelb : Weiß;

        Leuchte("LBlinkL", t.Bool(1580), Grün);
        Leuchte("LBlinkR", t.Bool(1581), Grün);
        Leuchte("LAbblend", t.Bool(1583), Grün);
        Leuchte("LFern", t.Bool(1584), Blau);
        Leuchte("LPark", t.Bool(1566), Rot);
        Leuchte("LRetarder", t.Bool(1567) || t.UInt(108) != 0, Gelb);
        bool warn = false;
        // Any one of the seven flags lights the warning lamp.
        for (int i = 1568; i <= 1574; i++) warn |= t.Bool(i);
        Leuchte("LWarnung", warn, Rot);

        // ---------- Auftrag ----------
        ModulZeigen("auftrag", auftrag);
        // Fields are filled only while a job exists. The window is hidden otherwise, so old texts
        // are never seen.
        if (auftrag)
        {
            double masse = t.F(748) / 1000f;
            // A mass of 18500 gives " (18,5 t)". The "0.#" format drops a zero decimal, so 20000
            // gives "20 t".
            Text("AFracht", masse > 0 ? fracht + " (" + masse.ToString("0.#", De) + " t)" : fracht);
            Text("AVon", t.S(3004, 64) + " (" + t.S(3132, 64) + ")");
            Text("ANach", ziel + " (" + t.S(2876, 64) + ")");
            if (!mitFrist)
            {
                // Without a deadline the card shows a white dash, while the bar uses grey.
                Text("AFrist", "—"); TB("AFrist").Foreground = Weiß;
            }
            else
            {
                double verbleibend = frist - zeit;
                if (verbleibend < 0) { Text("AFrist", "überfällig"); TB("AFrist").Foreground = Rot; }
                else
                {
                    // Same colouring as in the bar, plus the clock time of the deadline. Uhr adds
                    // a weekday when that time falls on another day than now.
                    Text("AFrist", Dauer(verbleibend) + "  ·  bis " + Uhr(frist, zeit) + " Uhr");
                    TB("AFrist").Foreground = hatZiel && ankunft > frist ? Rot : verbleibend < 120 ? Gelb : Weiß;
                }
            }
            Text("AAnkunft", hatZiel ? Uhr(ankunft, zeit) + " Uhr" : "—");
            ulong lohn = t.ULong(4000);
            // Both currencies use German digit grouping. The dollar sign goes in front, the euro
            // sign behind.
            Text("ALohn", us ? "$ " + lohn.ToString("N0", De) : lohn.ToString("N0", De) + " €");
            double schadenFracht = Math.Max(t.F(1468), t.F(6152)) * 100f;
            // One decimal below 10 %, whole numbers above: 4.2 gives "4,2 %" in yellow, 12.6 gives
            // "13 %" in red.
            Text("ASchaden", schadenFracht.ToString(schadenFracht < 10 ? "0.0" : "0", De) + " %");
            TB("ASchaden").Foreground = schadenFracht >= 10 ? Rot : schadenFracht >= 3 ? Gelb : Weiß;
            // The notice about driving to the pickup is visible while this flag is false.
            E<FrameworkElement>("AHinweis").Visibility = t.Bool(1564) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---------- Navigation ----------
        ModulZeigen("navi", true);
        // The navigation clock shows the time of day without a weekday.
        Text("NaviUhr", Uhr(zeit, -1));
        double x = t.D(2200), z = t.D(2216);
        // Direction and position go to the track on every update, even with the minimap hidden.
        spur.Richtung(t.D(2224));
        spur.Punkt(x, z);
        if (einst.Minimap)
        {
            // 166,92 is where the fixed player arrow sits in the 332×150 map canvas. All track,
            // tile, grid and marker drawing centres on it.
            var pts = spur.Spur(166, 92);
            E<Polyline>("Spur").Points = pts;
            E<Polyline>("SpurKern").Points = pts;
            if (karte != null)
            {
                // With a map loaded the grid is hidden and tiles are drawn. Their canvas gets a
                // fresh matrix each tick, built from the map origin, scale and the arrow position.
                E<Path>("KarteGitter").Visibility = Visibility.Collapsed;
                KachelnAktualisieren(x, z);
                E<Canvas>("Kacheln").RenderTransform = new MatrixTransform(
                    spur.KartenMatrix(karte.x0, karte.z0, karte.mpp, 166, 92));
            }
            else
            {
                E<Path>("KarteGitter").Visibility = Visibility.Visible;
                // Without map data, a grid is drawn over the full 332×150 canvas around the arrow
                // instead.
                E<Path>("KarteGitter").Data = spur.Gitter(166, 92, 332, 150, 100);
            }
            // The destination is looked up only during a job. Passing null hides both marker and
            // arrow.
            ZielZeichnen(auftrag ? t.S(2684, 64) : null);
            E<FrameworkElement>("NaviLimit").Visibility = limit > 0 ? Visibility.Visible : Visibility.Hidden;
            Text("NaviLimitText", limit.ToString(De));
        }
        // The route row and the "no destination" notice replace each other, and both follow the
        // same 50-unit threshold.
        E<FrameworkElement>("NaviZeile").Visibility = hatZiel ? Visibility.Visible : Visibility.Collapsed;
        E<FrameworkElement>("KeinZiel").Visibility = hatZiel ? Visibility.Collapsed : Visibility.Visible;
        if (hatZiel)
        {
            Text("NRestweg", Weg(restweg, faktor, einheitKm));
            Text("NFahrzeit", Dauer(fahrzeitSek / 60));
            Text("NAnkunft", Uhr(ankunft, zeit) + " Uhr");
        }
    }

    /// <summary>
    /// Projects the destination city into the minimap. If it lies inside a 10-unit inset of the
    /// 332×150 canvas, the 20×20 dot is centred on it. Otherwise an arrow is placed on the edge,
    /// pointing towards the destination.
    /// </summary>
    private void ZielZeichnen(string? zielId)
    {
        FrameworkElement ziel = E<FrameworkElement>("ZielMarke");
        FrameworkElement pfeil = E<FrameworkElement>("ZielPfeil");
        // An unknown id, for example when no city list was loaded, hides both markers.
        if (zielId == null || !staedte.TryGetValue(zielId, out Stadt? s))
        {
            ziel.Visibility = Visibility.Collapsed;
            pfeil.Visibility = Visibility.Collapsed;
            return;
        }
        Point p = spur.BildPunkt(s.x, s.z, 166, 92);
        if (p.X >= 10 && p.X <= 322 && p.Y >= 10 && p.Y <= 140)
        {
            Canvas.SetLeft(ziel, p.X - 10);
            Canvas.SetTop(ziel, p.Y - 10);
            ziel.Visibility = Visibility.Visible;
            pfeil.Visibility = Visibility.Collapsed;
            return;
        }
        // Ziel außerhalb: Pfeil am Rand in Richtung des Ziels
        double dx = p.X - 166, dy = p.Y - 92;
        // Scales the offset so the arrow reaches the edge, 150 across and 76 up or down. The 0.001
        // floor avoids dividing by zero. A target at (566,92) gives dx 400 and f 0.375, so the
        // arrow sits at (316,92).
        double f = Math.Min(150 / Math.Max(0.001, Math.Abs(dx)), 76 / Math.Max(0.001, Math.Abs(dy)));
        f = Math.Clamp(f, 0, 1);
        Canvas.SetLeft(pfeil, Math.Clamp(166 + dx * f, 12, 320));
        Canvas.SetTop(pfeil, Math.Clamp(92 + dy * f, 12, 138));
        // atan2 in degrees. With y growing downwards, positive angles turn clockwise as WPF
        // rotation does. The arrow's tip points along +x, so 0° points right.
        E<RotateTransform>("ZielDreh").Angle = Math.Atan2(dy, dx) * 180 / Math.PI;
        pfeil.Visibility = Visibility.Visible;
        ziel.Visibility = Visibility.Collapsed;
    }

    // ---------- Bild ----------

    /// <summary>Speichert die sichtbaren Module auf einem 1920×1080-Hintergrund als PNG.</summary>
    public void BildSpeichern(string datei)
    {
        // The windows are not drawn directly. Each visible window's content is rendered on its own
        // and placed with Position, which preview mode bases on the same 1920×1080 area.
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(
                Color.FromRgb(90, 110, 128), Color.FromRgb(30, 35, 40), 90), null,
                new Rect(0, 0, 1920, 1080));
            foreach (Modul m in module.Values)
            {
                if (!m.Fenster.IsVisible) continue;
                var f = m.Fenster;
                // At 96 dpi one pixel equals one WPF unit. The sizes are truncated to whole
                // pixels.
                var rtb = new RenderTargetBitmap((int)f.ActualWidth, (int)f.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                // The content includes the transparent margin, so it lines up with the margin
                // offsets in Position.
                rtb.Render((Visual)f.Content);
                Point p = Position(m.Anker, f.ActualWidth, f.ActualHeight);
                dc.DrawImage(rtb, new Rect(p.X, p.Y, f.ActualWidth, f.ActualHeight));
            }
        }
        var bild = new RenderTargetBitmap(1920, 1080, 96, 96, PixelFormats.Pbgra32);
        bild.Render(dv);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bild));
        // The stream is disposed after Save, which closes the file.
        using var fs = File.Create(datei);
        png.Save(fs);
    }

    /// <summary>
    /// Stops the timer first, so no tick touches windows while they close. Freigeben is called only
    /// on the bar's helper, the one that registered the key combinations.
    /// </summary>
    public void Beenden()
    {
        takt.Stop();
        module["leiste"].Hilfe!.Freigeben();
        foreach (Modul m in module.Values) m.Fenster.Close();
    }
}

public class Modul
{
    public string Name;
    public string Anker;
    public System.Windows.Window Fenster;
    public OverlayFenster Hilfe;
}
