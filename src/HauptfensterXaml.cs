/*
 * Holds the complete WPF markup of the settings window as one verbatim string, so the window can
 * be built at runtime by parsing that string. The resources section defines the shared look: a
 * card border style, title and hint text styles, a red button style with a grey variant based on
 * it, and templates for all checkboxes and sliders. The body is one scrolling column of cards for
 * status, on/off, size, visible panels, colours, monitor and road map. Only controls whose content
 * or state is set from code carry an x:Name, while fixed labels and hint texts do not.
 */
namespace Ets2Overlay;

/// <summary>
/// Das Hauptfenster des Start-Tachos als Karten-Layout. Der Text steht als Konstante
/// im Programm, damit der Tacho ohne nachkompilierte Fremddatei laeuft.
/// </summary>
public static class HauptfensterXaml
{
    /// <summary>
    /// Quotes inside the verbatim string are doubled, so any attribute added here needs "" around
    /// its value. Resource order matters: StaticResource resolves only to keys declared earlier, so
    /// Knopf must stay above KnopfLeise and Leer above the Slider style. The Slider template must
    /// keep the name PART_Track, because Slider looks up its track by that name. The checkbox
    /// trigger fires only on IsChecked True, so a null state looks unchecked. KarteFortschritt has
    /// Maximum 1, so progress is a fraction, where 0.5 fills half the bar. No x:Class or event
    /// attributes appear, so handlers come from outside the markup.
    /// </summary>
    public const string Text = @"<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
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
                 Text=""Verwendet: scs-sdk-plugin von jdoe (Telemetrie), ts-map von asmith (Karte, MIT-Lizenz), libdeflate. Kein offizielles Produkt von SCS Software oder TruckersMP.""/>
      <Button x:Name=""LizenzKnopf"" Style=""{StaticResource KnopfLeise}"" Content=""Lizenzen anzeigen"" HorizontalAlignment=""Left"" Margin=""2,10,0,0"" Padding=""10,5"" FontSize=""12""/>
    </StackPanel>
  </ScrollViewer>
</Window>";
}
