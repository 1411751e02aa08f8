/*
 * Drives a one-window install or uninstall for a product, choosing the flow once from the
 * constructor's installing flag. The whole visual tree is parsed from a XAML string; pages are
 * sibling grids, and Show makes exactly one of them visible. The Welcome or Confirm page collects
 * choices on the UI thread. Run then hands the Engine work to a background thread, marshals
 * progress back through the Dispatcher, and finishes on the Done or Failed page. The busy flag is
 * shared by these steps: it blocks a second start and any close while work runs. RenderAll walks
 * the same pages off screen and saves each as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;

namespace Versus.Setup
{
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// Supplies the name, version, executable, flags and the string-keyed values that fill in
        /// text throughout the window.
        /// </summary>
        private readonly Product product;
        /// <summary>
        /// Fixed at construction; it picks Welcome or Confirm as the first page and the wording on
        /// the progress, failed and retry paths.
        /// </summary>
        private readonly bool installing;
        /// <summary>
        /// Shared by install, uninstall and the Done page, which reads its RestartNeeded,
        /// HookFailed and HookNotice after the work finishes.
        /// </summary>
        private readonly Engine engine;
        /// <summary>
        /// The only mutable setting. ChooseFolder replaces it, and StartInstall, Launch and
        /// ShowWelcome read whatever it holds at that moment.
        /// </summary>
        private string dir;

        /// <summary>
        /// The parsed XAML tree; every control is reached through Find by its x:Name.
        /// </summary>
        private readonly FrameworkElement root;
        /// <summary>
        /// True from the start of Run until its completion callback runs on the UI thread; while
        /// set, new starts return early and Closing is cancelled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only by RenderAll, so the welcome screenshot shows a first install even on a machine
        /// where the product is already installed.
        /// </summary>
        private bool renderFresh;
        /// <summary>
        /// Looks a control up in root's name scope. A missing name or a control of another type
        /// yields null, so a misspelled name fails at its first use.
        /// </summary>
        private T Find<T>(string name) where T : class { return root.FindName(name) as T; }
        /// <summary>
        /// Holds the five full-window pages that Show switches between. The artwork, options panel
        /// and title bar are not in it, so page changes leave them alone.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> pages =
            new Dictionary<string, FrameworkElement>();

        /// <summary>
        /// Steps must stay in this order: resources before parsing, parsing before the Find
        /// lookups, and handlers before the first page is shown.
        /// </summary>
        internal SetupWindow(Product product, bool installing, string dir)
        {
            this.product = product;
            this.installing = installing;
            this.dir = dir;
            this.engine = new Engine(product);
            this.Title = installing ? product.Name + " Setup" : "Uninstall " + product.Name;
            // Each size is the layout plus the 1 px outer border on both sides: 640 + 2 = 642
            // wide, and rows 380 + 58 + 2 = 440 high.
            Width = 642; Height = 440;
            // With no system frame and a transparent window background, the outer Border's rounded
            // corners show through. The TitleBar drag and the caption buttons take over the
            // frame's jobs.
            WindowStyle = WindowStyle.None; AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            // CanMinimize keeps the minimize path open for the custom MinButton, while the size
            // stays fixed.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.UseLayoutRounding = true;
            // Vector art needs pixels snapped back onto whole ones, or every 1 px line turns into mud.
            this.SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            // A missing or unreadable icon is ignored here and leaves the default window icon.
            try { Icon = Res.Image("icon.png"); } catch { }

            // The trailing backslash makes the base Uri a folder, so the "./#Family" reference
            // resolves to font files inside it rather than beside it.
            string font = Res.FontFolder();
            // Defined before parsing so that every DynamicResource Accent, OnAccent, Sans and Mono
            // in the XAML finds these values once root becomes the window's content.
            this.Resources["Accent"] = new SolidColorBrush(Color.FromRgb(244, 206, 100));
            this.Resources["OnAccent"] = new SolidColorBrush(Color.FromRgb(28, 26, 19));
            this.Resources["Sans"] = new FontFamily(new Uri(font + "\\"), "./#Manrope");
            this.Resources["Mono"] = new FontFamily(new Uri(font + "\\"), "./#IBM Plex Mono");
            // Inside the string, StaticResource lookups only see keys declared above them, so
            // FocusRing must stay ahead of the button styles and Primary ahead of Secondary.
            root = (FrameworkElement)XamlReader.Parse(@"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        CornerRadius='8' Background='#111214' BorderBrush='#2A2C30' BorderThickness='1' TextElement.FontFamily='{DynamicResource Sans}'>
  <Border.Resources>
    <!-- Shown only when focus arrives from the keyboard, not after a click or a page change. -->
    <Style x:Key='FocusRing'>
      <Setter Property='Control.Template'>
        <Setter.Value>
          <ControlTemplate><Border CornerRadius='7' Margin='-3' BorderThickness='2' BorderBrush='{DynamicResource Accent}' Opacity='0.5'/></ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Primary' TargetType='Button'>
      <Setter Property='Foreground' Value='{DynamicResource OnAccent}'/>
      <Setter Property='Background' Value='{DynamicResource Accent}'/>
      <Setter Property='BorderBrush' Value='Transparent'/>
      <Setter Property='FontFamily' Value='{DynamicResource Sans}'/>
      <Setter Property='FontWeight' Value='Bold'/>
      <Setter Property='FontSize' Value='12.5'/>
      <Setter Property='Height' Value='34'/>
      <Setter Property='MinWidth' Value='96'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{StaticResource FocusRing}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Grid>
              <Border x:Name='Face' CornerRadius='5' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='18,0'>
                <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
              </Border>
              <Border x:Name='Shade' CornerRadius='5' Background='#000000' Opacity='0' IsHitTestVisible='False'/>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shade' Property='Opacity' Value='0.08'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='Shade' Property='Opacity' Value='0.16'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Face' Property='Opacity' Value='0.4'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Secondary' TargetType='Button' BasedOn='{StaticResource Primary}'>
      <Setter Property='Foreground' Value='#E6E7EA'/>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='BorderBrush' Value='#3A3C42'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='Face' CornerRadius='5' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='18,0'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Background' Value='#1E1F23'/><Setter TargetName='Face' Property='BorderBrush' Value='#4A4D55'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Background' Value='#26282C'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Underlined gold text, for links inside a sentence and in the footer. -->
    <Style x:Key='Link' TargetType='Button'>
      <Setter Property='Foreground' Value='{DynamicResource Accent}'/>
      <Setter Property='FontFamily' Value='{DynamicResource Sans}'/>
      <Setter Property='FontSize' Value='12'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{StaticResource FocusRing}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border Background='Transparent'>
              <TextBlock Text='{TemplateBinding Content}' TextDecorations='Underline' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFE29A'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Caption' TargetType='Button'>
      <Setter Property='Foreground' Value='#A3A6AD'/>
      <Setter Property='Width' Value='44'/>
      <Setter Property='Height' Value='38'/>
      <Setter Property='FontFamily' Value='Segoe Fluent Icons, Segoe MDL2 Assets'/>
      <Setter Property='FontSize' Value='9'/>
      <Setter Property='FocusVisualStyle' Value='{StaticResource FocusRing}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='Face' Background='Transparent'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Background' Value='#1CFFFFFF'/><Setter Property='Foreground' Value='#FFFFFF'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.35'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Check' TargetType='CheckBox'>
      <Setter Property='Foreground' Value='#D9DADE'/>
      <Setter Property='FontFamily' Value='{DynamicResource Sans}'/>
      <Setter Property='FontSize' Value='12.5'/>
      <Setter Property='FontWeight' Value='Medium'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{StaticResource FocusRing}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='CheckBox'>
            <StackPanel Orientation='Horizontal' Background='Transparent'>
              <Border x:Name='Box' Width='16' Height='16' CornerRadius='4' BorderThickness='1.5' BorderBrush='#4A4D55' Background='Transparent' VerticalAlignment='Center'>
                <Path x:Name='Tick' Data='M2.8,6.9 L5.5,9.5 L10.3,4.3' Stroke='{DynamicResource OnAccent}' StrokeThickness='1.8' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed'/>
              </Border>
              <ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'/>
            </StackPanel>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='#70737C'/></Trigger>
              <Trigger Property='IsChecked' Value='True'>
                <Setter TargetName='Box' Property='Background' Value='{DynamicResource Accent}'/>
                <Setter TargetName='Box' Property='BorderBrush' Value='{DynamicResource Accent}'/>
                <Setter TargetName='Tick' Property='Visibility' Value='Visible'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Heading' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#F4F5F6'/>
      <Setter Property='FontFamily' Value='{DynamicResource Sans}'/>
      <Setter Property='FontWeight' Value='Bold'/>
      <Setter Property='FontSize' Value='15'/>
      <Setter Property='TextWrapping' Value='Wrap'/>
    </Style>
    <Style x:Key='Body' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#A3A6AD'/>
      <Setter Property='FontFamily' Value='{DynamicResource Sans}'/>
      <Setter Property='FontWeight' Value='Medium'/>
      <Setter Property='FontSize' Value='12.5'/>
      <Setter Property='LineHeight' Value='18'/>
      <Setter Property='TextWrapping' Value='Wrap'/>
      <Setter Property='Margin' Value='0,5,0,0'/>
    </Style>
    <Style x:Key='Small' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#A3A6AD'/>
      <Setter Property='FontSize' Value='12'/>
      <Setter Property='FontWeight' Value='Medium'/>
      <Setter Property='VerticalAlignment' Value='Center'/>
    </Style>
    <Style x:Key='Label' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#E6E7EA'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
    </Style>
    <!-- The page's words sit at the bottom of the art, above the footer. -->
    <Style x:Key='Story' TargetType='StackPanel'>
      <Setter Property='VerticalAlignment' Value='Bottom'/>
      <Setter Property='Margin' Value='24,0,24,20'/>
    </Style>
    <Style x:Key='Footer' TargetType='StackPanel'>
      <Setter Property='Grid.Row' Value='1'/>
      <Setter Property='Orientation' Value='Horizontal'/>
      <Setter Property='HorizontalAlignment' Value='Right'/>
      <Setter Property='VerticalAlignment' Value='Center'/>
      <Setter Property='Margin' Value='0,0,24,0'/>
    </Style>
  </Border.Resources>
  <Grid>
    <Grid.RowDefinitions>
      <RowDefinition Height='380'/>
      <RowDefinition Height='58'/>
    </Grid.RowDefinitions>

    <!-- The product's artwork fills everything above the footer. -->
    <Image x:Name='Art' Stretch='Fill' RenderOptions.BitmapScalingMode='HighQuality'>
      <Image.Clip><RectangleGeometry Rect='0,0,640,400' RadiusX='7' RadiusY='7'/></Image.Clip>
    </Image>
    <Border Grid.Row='1' Background='#0C0D0E' BorderBrush='#222428' BorderThickness='0,1,0,0' CornerRadius='0,0,7,7'/>

    <!-- Setup options replace the artwork until the user goes back. -->
    <Border x:Name='OptionsPanel' Background='#111214' CornerRadius='7,7,0,0' Visibility='Collapsed'>
      <StackPanel Width='440' Margin='0,104,0,0'>
        <Grid>
          <TextBlock Text='Install location' Style='{StaticResource Label}'/>
          <TextBlock x:Name='Version' Style='{StaticResource Small}' Foreground='#6E717A' HorizontalAlignment='Right' VerticalAlignment='Center'/>
        </Grid>
        <Grid Margin='0,10,0,0'>
          <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
          <Border Height='34' CornerRadius='5' Background='#18191C' BorderBrush='#2C2E33' BorderThickness='1' Padding='12,0'>
            <TextBlock x:Name='DirText' VerticalAlignment='Center' Foreground='#D9DADE' FontSize='12.5' FontWeight='Medium' TextTrimming='CharacterEllipsis'/>
          </Border>
          <Button x:Name='ChangeButton' Grid.Column='1' Style='{StaticResource Secondary}' MinWidth='0' Content='Browse' Margin='8,0,0,0'/>
        </Grid>
        <TextBlock Text='Shortcuts' Style='{StaticResource Label}' Margin='0,26,0,0'/>
        <CheckBox x:Name='DesktopCheck' Style='{StaticResource Check}' Content='Add a desktop shortcut' IsChecked='True' HorizontalAlignment='Left' Margin='0,12,0,0'/>
        <StackPanel x:Name='SafetyGroup' Visibility='Collapsed'>
          <TextBlock Text='System' Style='{StaticResource Label}' Margin='0,22,0,0'/>
          <CheckBox x:Name='RestoreCheck' Style='{StaticResource Check}' Content='Create a restore point before installing' IsChecked='True' HorizontalAlignment='Left' Margin='0,12,0,0'/>
        </StackPanel>
      </StackPanel>
    </Border>

    <Grid x:Name='Welcome' Grid.RowSpan='2'>
      <Grid.RowDefinitions><RowDefinition Height='380'/><RowDefinition Height='58'/></Grid.RowDefinitions>
      <StackPanel Style='{StaticResource Story}'>
        <TextBlock x:Name='RunningText' Style='{StaticResource Body}' Foreground='#F4F5F6' Margin='0,0,0,8' Visibility='Collapsed'/>
        <WrapPanel x:Name='Legal'>
          <TextBlock Style='{StaticResource Small}' Text='To continue, review and agree to the '/>
          <Button x:Name='TermsLink' Style='{StaticResource Link}' Content='Terms of Service'/>
          <TextBlock Style='{StaticResource Small}' Text=' and '/>
          <Button x:Name='PrivacyLink' Style='{StaticResource Link}' Content='Privacy Policy'/>
        </WrapPanel>
      </StackPanel>
      <Button x:Name='OptionsLink' Grid.Row='1' Style='{StaticResource Link}' Content='Setup options' HorizontalAlignment='Left' VerticalAlignment='Center' Margin='24,0,0,0'/>
      <Button x:Name='BackButton' Grid.Row='1' Style='{StaticResource Secondary}' Content='Back' HorizontalAlignment='Left' VerticalAlignment='Center' Margin='24,0,0,0' Visibility='Collapsed'/>
      <StackPanel Style='{StaticResource Footer}'>
        <Button x:Name='InstallButton' IsDefault='True' Style='{StaticResource Primary}' Content='Agree and install' Margin='0,0,8,0'/>
        <Button x:Name='QuitButton' Style='{StaticResource Secondary}' Content='Cancel'/>
      </StackPanel>
    </Grid>

    <Grid x:Name='Confirm' Grid.RowSpan='2' Visibility='Collapsed'>
      <Grid.RowDefinitions><RowDefinition Height='380'/><RowDefinition Height='58'/></Grid.RowDefinitions>
      <StackPanel Style='{StaticResource Story}'>
        <TextBlock x:Name='ConfirmTitle' Style='{StaticResource Heading}'/>
        <TextBlock x:Name='ConfirmText' Style='{StaticResource Body}'/>
        <CheckBox x:Name='PurgeCheck' Style='{StaticResource Check}' Content='Also remove settings and sign-in' HorizontalAlignment='Left' Margin='0,12,0,0'/>
      </StackPanel>
      <StackPanel Style='{StaticResource Footer}'>
        <Button x:Name='UninstallButton' IsDefault='True' Style='{StaticResource Primary}' Content='Uninstall' Margin='0,0,8,0'/>
        <Button x:Name='CancelButton' Style='{StaticResource Secondary}' Content='Cancel'/>
      </StackPanel>
    </Grid>

    <Grid x:Name='Progress' Grid.RowSpan='2' Visibility='Collapsed'>
      <Grid.RowDefinitions><RowDefinition Height='380'/><RowDefinition Height='58'/></Grid.RowDefinitions>
      <StackPanel Style='{StaticResource Story}'>
        <TextBlock x:Name='ProgressTitle' Style='{StaticResource Heading}'/>
        <Border x:Name='Track' Width='592' Height='4' CornerRadius='2' Background='#2A2C30' Margin='0,14,0,0' HorizontalAlignment='Left'>
          <Border x:Name='Fill' HorizontalAlignment='Left' Width='0' CornerRadius='2' Background='{DynamicResource Accent}'/>
        </Border>
      </StackPanel>
      <TextBlock x:Name='ProgressText' Grid.Row='1' Style='{StaticResource Small}' Margin='24,0,0,0'/>
      <TextBlock x:Name='Percent' Grid.Row='1' Style='{StaticResource Small}' Foreground='#E6E7EA' FontFamily='{DynamicResource Mono}' HorizontalAlignment='Right' Margin='0,0,24,0'/>
    </Grid>

    <Grid x:Name='Done' Grid.RowSpan='2' Visibility='Collapsed'>
      <Grid.RowDefinitions><RowDefinition Height='380'/><RowDefinition Height='58'/></Grid.RowDefinitions>
      <StackPanel Style='{StaticResource Story}'>
        <StackPanel Orientation='Horizontal'>
          <Border Width='18' Height='18' CornerRadius='9' Background='{DynamicResource Accent}' VerticalAlignment='Center' Margin='0,0,9,0'>
            <Path Data='M5,9.2 L7.8,11.9 L13,6.3' Stroke='{DynamicResource OnAccent}' StrokeThickness='1.9' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>
          </Border>
          <TextBlock x:Name='DoneTitle' Style='{StaticResource Heading}' VerticalAlignment='Center'/>
        </StackPanel>
        <TextBlock x:Name='DoneText' Style='{StaticResource Body}'/>
      </StackPanel>
      <StackPanel Style='{StaticResource Footer}'>
        <Button x:Name='LaunchButton' Style='{StaticResource Primary}' Content='Open app' Margin='0,0,8,0'/>
        <Button x:Name='DoneCloseButton' Style='{StaticResource Secondary}' Content='Close'/>
      </StackPanel>
    </Grid>

    <Grid x:Name='Failed' Grid.RowSpan='2' Visibility='Collapsed'>
      <Grid.RowDefinitions><RowDefinition Height='380'/><RowDefinition Height='58'/></Grid.RowDefinitions>
      <StackPanel Style='{StaticResource Story}'>
        <TextBlock x:Name='FailedTitle' Style='{StaticResource Heading}'/>
        <TextBlock x:Name='FailedText' Style='{StaticResource Body}'/>
      </StackPanel>
      <StackPanel Style='{StaticResource Footer}'>
        <Button x:Name='RetryButton' Style='{StaticResource Primary}' Content='Try again' Margin='0,0,8,0'/>
        <Button x:Name='FailedCloseButton' Style='{StaticResource Secondary}' Content='Close'/>
      </StackPanel>
    </Grid>

    <!-- The product: its icon, name and one line, over every page. The strip also drags the window. -->
    <Border x:Name='TitleBar' Height='84' VerticalAlignment='Top' Background='Transparent'>
      <Grid>
        <StackPanel Orientation='Horizontal' VerticalAlignment='Top' Margin='22,20,0,0' IsHitTestVisible='False'>
          <Image x:Name='Icon' Width='44' Height='44' RenderOptions.BitmapScalingMode='HighQuality'/>
          <StackPanel Margin='13,0,0,0' VerticalAlignment='Center'>
            <TextBlock x:Name='ProductName' Foreground='#F4F5F6' FontSize='20' FontWeight='ExtraBold'/>
            <TextBlock x:Name='Subtitle' Margin='0,1,0,0' Foreground='#A3A6AD' FontSize='12.5' FontWeight='Medium'/>
          </StackPanel>
        </StackPanel>
        <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top'>
          <Button x:Name='MinButton' Style='{StaticResource Caption}' Content='&#xE921;' AutomationProperties.Name='Minimize'/>
          <Button x:Name='CloseButton' Style='{StaticResource Caption}' Content='&#xE8BB;' AutomationProperties.Name='Close'/>
        </StackPanel>
      </Grid>
    </Border>
  </Grid>
</Border>");
            // The DynamicResource references in the tree resolve against the window's resources
            // from this point on.
            Content = root;

            Find<Image>("Icon").Source = Res.Image("icon.png");
            Find<TextBlock>("ProductName").Text = product.Name;
            // An empty Subtitle value falls back to the version. For example, an empty entry with
            // version 2.1 gives "Version 2.1".
            Find<TextBlock>("Subtitle").Text = product["Subtitle"].Length > 0 ? product["Subtitle"] : "Version " + product.Version;
            // The product's own artwork; without one the background stays plain.
            if (Res.Has("art.jpg")) Find<Image>("Art").Source = Res.Image("art.jpg");
            else Find<Image>("Art").Visibility = Visibility.Collapsed;
            // The options panel shows the version on its own, because the title-bar subtitle may
            // carry product text instead.
            Find<TextBlock>("Version").Text = "Version " + product.Version;
            // Show relies on every one of these names being present and of FrameworkElement type;
            // a missing one would store null here.
            foreach (string name in new[] { "Welcome", "Progress", "Done", "Failed", "Confirm" }) pages[name] = Find<FrameworkElement>(name);

            // DragMove throws unless the left button is down, so the state is checked first. The
            // caption buttons handle their own mouse-down, which keeps a click on them from
            // starting a drag.
            Find<Border>("TitleBar").MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            Find<Button>("MinButton").Click += (a, e) => WindowState = WindowState.Minimized;
            Find<Button>("CloseButton").Click += (a, e) => Close();
            Find<Button>("TermsLink").Click += (a, e) => OpenUrl(product["Terms"]);
            Find<Button>("PrivacyLink").Click += (a, e) => OpenUrl(product["Privacy"]);
            Find<Button>("ChangeButton").Click += (a, e) => ChooseFolder();
            Find<Button>("InstallButton").Click += (a, e) => StartInstall();
            Find<Button>("UninstallButton").Click += (a, e) => StartUninstall();
            // The same button reads "Open ..." or "Restart now", depending on which Done text was
            // set. Either way the window closes after starting the action, without waiting on it.
            Find<Button>("LaunchButton").Click += (a, e) => { if (engine.RestartNeeded && installing) RestartWindows(); else Launch(); Close(); };
            Find<Button>("DoneCloseButton").Click += (a, e) => Close();
            // A retry reads the current folder and checkbox values again and reuses the same Run
            // path, so the Failed page needs no state of its own.
            Find<Button>("RetryButton").Click += (a, e) => { if (installing) StartInstall(); else StartUninstall(); };
            Find<Button>("FailedCloseButton").Click += (a, e) => Close();
            Find<Button>("CancelButton").Click += (a, e) => Close();
            Find<Button>("QuitButton").Click += (a, e) => Close();
            Find<Button>("OptionsLink").Click += (a, e) => ShowOptions(true);
            Find<Button>("BackButton").Click += (a, e) => ShowOptions(false);
            // This covers Alt+F4 and every Close call, not only the disabled caption button, so
            // nothing can close the window while the worker thread is still running.
            Closing += (s, e) => { if (busy) e.Cancel = true; };

            ShowWelcome();
        }

        /// <summary>
        /// Prepares and shows the first page. For installs it resets the warning text and options
        /// that StartInstall and ShowOptions change, so calling it again starts from a clean state.
        /// </summary>
        private void ShowWelcome()
        {
            if (installing)
            {
                // An install counts as an update only when the product reports an installed
                // version and its folder still exists. Example: an installed version whose folder
                // was deleted gets a fresh install with Browse available.
                bool existing = !renderFresh && product.InstalledVersion() != null && Directory.Exists(dir);
                Find<TextBlock>("DirText").Text = dir;
                // Browse is hidden for updates, where the folder is already fixed, and whenever
                // the product has a non-empty Service value.
                Find<Button>("ChangeButton").Visibility = existing || product["Service"].Length > 0 ? Visibility.Collapsed : Visibility.Visible;
                Find<Button>("InstallButton").Content = existing ? "Update" : "Agree and install";
                // Hiding the running-app warning re-arms the two-click check in StartInstall.
                Find<TextBlock>("RunningText").Visibility = Visibility.Collapsed;
                // The restore-point option is offered only when the product enables it. While
                // hidden, its checkbox keeps IsChecked='True' from the XAML, and StartInstall
                // still reads that value.
                Find<FrameworkElement>("SafetyGroup").Visibility = product.RestorePoint ? Visibility.Visible : Visibility.Collapsed;
                ShowOptions(false);
                Show("Welcome");
            }
            else
            {
                Find<TextBlock>("ConfirmTitle").Text = "Uninstall " + product.Name + "?";
                Find<TextBlock>("ConfirmText").Text = "This removes " + product.Name + " from this PC. Your Versus account and plan stay as they are.";
                // The checkbox keeps its XAML label unless the product supplies a non-empty
                // PurgeLabel.
                if (product["PurgeLabel"].Length > 0) Find<CheckBox>("PurgeCheck").Content = product["PurgeLabel"];
                Show("Confirm");
            }
        }

        /// <summary>
        /// Exactly one registered page ends up visible; an unknown name hides them all.
        /// </summary>
        private void Show(string name)
        {
            foreach (var page in pages) page.Value.Visibility = page.Key == name ? Visibility.Visible : Visibility.Collapsed;
            // The options panel belongs to Welcome only, so leaving Welcome always closes it.
            // Returning to Welcome does not reopen it.
            if (name != "Welcome") Find<FrameworkElement>("OptionsPanel").Visibility = Visibility.Collapsed;
            // The terms sentence appears only on the install welcome, because agreeing is tied to
            // the install button there.
            Find<FrameworkElement>("Legal").Visibility = installing && name == "Welcome" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the "Setup options" link for a Back button. The panel itself opens only when
        /// installing, so in uninstall mode only the link and button swap.
        /// </summary>
        private void ShowOptions(bool on)
        {
            Find<FrameworkElement>("OptionsPanel").Visibility = on && installing ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>("OptionsLink").Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            Find<Button>("BackButton").Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A null or empty address does nothing. The shell opens the address with its default
        /// handler, and a failure to launch is dropped without any message.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Lets the user pick a folder and stores the result in dir and the on-screen path. A
        /// cancelled dialog leaves both unchanged.
        /// </summary>
        private void ChooseFolder()
        {
            // A planned folder that does not exist yet opens the dialog at its parent.
            var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose where to install " + product.Name, SelectedPath = Directory.Exists(dir) ? dir : Path.GetDirectoryName(dir) };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string chosen = dialog.SelectedPath;
            // A non-empty folder that does not hold the main executable gets a subfolder named
            // after the product. Example: picking a Games folder full of other files yields
            // Games\<Name>. An empty folder, a missing one or an existing install is used as
            // chosen.
            if (Directory.Exists(chosen) && Directory.EnumerateFileSystemEntries(chosen).Any() && !File.Exists(Path.Combine(chosen, product.MainExe))) chosen = Path.Combine(chosen, product.Name);
            dir = chosen;
            Find<TextBlock>("DirText").Text = dir;
        }

        /// <summary>
        /// Starts the install in two clicks when the product is running. The first click only
        /// warns; the next click, with the warning already visible, goes ahead.
        /// </summary>
        private void StartInstall()
        {
            if (busy) return;
            // Looks in the install folder and, when the product has one, the per-user folder, so a
            // copy running from either place triggers the warning.
            var open = engine.Running(dir, true);
            string userDir = product.PerUserDir();
            if (userDir != null) open.AddRange(engine.Running(userDir, true));
            Button install = Find<Button>("InstallButton");
            // Only the count is used, so the process handles are released on every click; nothing
            // is closed at this step.
            foreach (Process p in open) p.Dispose();
            if (open.Count > 0 && Find<TextBlock>("RunningText").Visibility != Visibility.Visible)
            {
                // The wording depends on whether an installed version is found right now.
                Find<TextBlock>("RunningText").Text = product.Name + " is open. Setup will close it before " + (product.InstalledVersion() != null ? "updating." : "installing.");
                Find<TextBlock>("RunningText").Visibility = Visibility.Visible;
                install.Content = "Continue";
                Show("Welcome");
                return;
            }
            // Read on the UI thread before Run, because the worker thread cannot touch WPF
            // controls.
            bool desktop = Find<CheckBox>("DesktopCheck").IsChecked == true;
            bool restorePoint = Find<CheckBox>("RestoreCheck").IsChecked == true;
            // Captured before the work starts, so the titles describe the state as it was before
            // this install.
            bool update = product.InstalledVersion() != null;
            Find<TextBlock>("ProgressTitle").Text = (update ? "Updating " : "Installing ") + product.Name;
            // Everything after work returns runs on the UI thread after busy is cleared. A restart
            // requirement takes precedence over the normal success page.
            Run(report => engine.Install(dir, desktop, restorePoint, report), () =>
            {
                if (engine.RestartNeeded) ShowRestart();
                else
                {
                    // Every label and visibility is set again here because ShowRestart, or an
                    // earlier run, may have changed the shared Done page.
                    Find<TextBlock>("DoneTitle").Text = product.Name + (update ? " is up to date" : " is ready");
                    Find<TextBlock>("DoneText").Text = product["DoneText"];
                    Find<Button>("LaunchButton").Content = "Open " + product.Name;
                    Find<Button>("DoneCloseButton").Content = "Close";
                    Find<Button>("LaunchButton").Visibility = Visibility.Visible;
                    Show("Done");
                }
                // Focus lands on the primary action, so Enter opens the app or restarts.
                Find<Button>("LaunchButton").Focus();
            });
        }

        /// <summary>Restarts Windows. Setup never waits on this, and never checks on it.</summary>
        private static void RestartWindows()
        {
            // The /r switch asks the standard shutdown tool for a restart and /t 5 gives a
            // five-second delay. A failure to start it is ignored.
            try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /d p:4:2") { UseShellExecute = false, CreateNoWindow = true }); }
            catch { }
        }

        /// <summary>
        /// Reuses the Done page with restart wording. The Close button becomes "Restart later" and
        /// still only closes the window.
        /// </summary>
        private void ShowRestart()
        {
            Find<TextBlock>("DoneTitle").Text = "Restart to finish";
            // A product with an empty DriverName leaves a blank in the middle of this sentence.
            Find<TextBlock>("DoneText").Text = "Windows needs to restart before the " + product["DriverName"] + " works. Save your work, then restart. " + product.Name + " is ready to open after that.";
            Find<Button>("LaunchButton").Content = "Restart now";
            Find<Button>("DoneCloseButton").Content = "Restart later";
            Find<Button>("LaunchButton").Visibility = Visibility.Visible;
            Show("Done");
        }

        /// <summary>
        /// The uninstall counterpart of StartInstall. It has no running-app step, and Run shows
        /// "Closing &lt;Name&gt;" as the first status.
        /// </summary>
        private void StartUninstall()
        {
            if (busy) return;
            // Read on the UI thread before the worker starts, for the same reason as in
            // StartInstall.
            bool purge = Find<CheckBox>("PurgeCheck").IsChecked == true;
            Find<TextBlock>("ProgressTitle").Text = "Removing " + product.Name;
            Run(report => engine.Uninstall(dir, purge, report), () =>
            {
                Find<TextBlock>("DoneTitle").Text = product.Name + " was removed";
                // When the engine reports a failed hook, its notice replaces the usual closing
                // text; the uninstall itself still counts as finished.
                Find<TextBlock>("DoneText").Text = engine.HookFailed ? engine.HookNotice : "You can install it again any time from downloads.example.";
                // An uninstall has nothing to open, so only Close remains and gets the focus.
                Find<Button>("LaunchButton").Visibility = Visibility.Collapsed;
                Show("Done");
                Find<Button>("DoneCloseButton").Focus();
            });
        }

        /// <summary>
        /// Runs work on a background thread, feeds it a throttled progress callback, and ends on
        /// the UI thread with finished or the Failed page. Callers must check busy first, because
        /// this method does not.
        /// </summary>
        private void Run(Action<Action<double, string>> work, Action finished)
        {
            // Set before anything else, so a second click that arrives while the page is changing
            // already sees it.
            busy = true;
            SetProgress(0, installing ? "Getting ready" : "Closing " + product.Name);
            Show("Progress");
            Find<Button>("CloseButton").IsEnabled = false;
            // Starting at -1 lets the very first report through, whatever its value.
            double last = -1;
            Action<double, string> report = (fraction, status) =>
            {
                // Only repaint when it moved; the work thread reports far faster than the screen draws.
                if (fraction - last < 0.004 && fraction < 1) return;
                last = fraction;
                // BeginInvoke queues the update without blocking the worker, and queued updates
                // run in the order they were posted.
                Dispatcher.BeginInvoke(() => SetProgress(fraction, status));
            };
            new Thread(() =>
            {
                Exception failure = null;
                // Every exception is caught, so a failed install shows the Failed page and never
                // brings down the process.
                try { work(report); }
                catch (Exception ex) { failure = ex; }
                // Posted after all progress updates, so they run before the page changes and leave
                // the final page as it is.
                Dispatcher.BeginInvoke(() =>
                {
                    busy = false;
                    Find<Button>("CloseButton").IsEnabled = true;
                    // finished runs only on success. On failure the page left behind stays the
                    // Failed one, and Retry starts the whole flow again.
                    if (failure == null) finished();
                    else
                    {
                        Find<TextBlock>("FailedTitle").Text = installing ? "Setup couldn't finish" : "Uninstall couldn't finish";
                        // Setup, IO and access errors carry messages meant for the user and are
                        // shown as they are; anything else gets a generic prefix before its
                        // message.
                        Find<TextBlock>("FailedText").Text = failure is SetupError || failure is IOException || failure is UnauthorizedAccessException ? failure.Message : "Something went wrong: " + failure.Message;
                        Show("Failed");
                        Find<Button>("RetryButton").Focus();
                    }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Draws one progress state. The fraction is clamped to 0..1, so out-of-range reports show
        /// as 0% or 100%.
        /// </summary>
        private void SetProgress(double fraction, string status)
        {
            fraction = Math.Max(0, Math.Min(1, fraction));
            Find<TextBlock>("ProgressText").Text = status;
            // Example: 0.46 rounds to "46%" and fills 592 × 0.46 = 272.32 px of the track.
            Find<TextBlock>("Percent").Text = ((int)Math.Round(fraction * 100)) + "%";
            Border track = Find<Border>("Track");
            // Uses the track's fixed XAML Width of 592, not its measured width, so this works
            // before the first layout pass.
            Find<Border>("Fill").Width = Math.Max(0, track.Width * fraction);
        }

        /// <summary>
        /// Opens the installed main executable from the current dir, trying explorer first and a
        /// direct start second.
        /// </summary>
        private void Launch()
        {
            string exe = Path.Combine(dir, product.MainExe);
            // Start unelevated: Setup may be running as administrator. "runas" would prompt again, and one the user
            // just refused fails anyway and leaves a message box where the app is supposed to open.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exe + "\"") { UseShellExecute = false }); }
            catch
            {
                // This fallback starts the executable itself through the shell, in its folder. It
                // runs with Setup's own rights, so it only runs when explorer could not be
                // started.
                try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true }); }
                catch { }
            }
        }

        /// <summary>Save what each page of Setup looks like, so the look can be checked without running an installer.</summary>
        internal void RenderAll(string outDir)
        {
            // Creates the output folder if needed; existing PNGs with the same names are
            // overwritten.
            Directory.CreateDirectory(outDir);
            // Set before the first ShowWelcome, so the welcome shot shows "Agree and install" and
            // Browse for a first install.
            renderFresh = true;
            // The window is shown far off screen, without focus and without a taskbar button,
            // because rendering needs a live, laid-out window but nobody should see it.
            Left = -20000; Top = -20000; ShowActivated = false; ShowInTaskbar = false; Show();
            Action<string> shoot = name =>
            {
                root.UpdateLayout();
                // Invoking an empty action at Render priority lets queued layout and render work
                // finish first, so the bitmap shows the newest state.
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // Twice the window size at 192 DPI, for example 1284 × 880 pixels, so the PNG is a
                // sharp 2× copy of the 642 × 440 window.
                var bmp = new RenderTargetBitmap((int)(Width * 2), (int)(Height * 2), 192, 192, PixelFormats.Pbgra32);
                bmp.Render(root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                // The numbered file names keep the pages in flow order when sorted by name.
                using (Stream f = File.Create(Path.Combine(outDir, name + ".png"))) enc.Save(f);
            };
            if (installing)
            {
                ShowWelcome();
                shoot("1-welcome");
                ShowOptions(true);
                shoot("2-options");
                ShowOptions(false);
                // Fills the page by hand with text StartInstall would show, without looking for
                // running processes.
                Find<TextBlock>("RunningText").Text = product.Name + " is open. Setup will close it before installing.";
                Find<TextBlock>("RunningText").Visibility = Visibility.Visible;
                Find<Button>("InstallButton").Content = "Continue";
                shoot("3-welcome-running");
                Find<TextBlock>("ProgressTitle").Text = "Installing " + product.Name;
                // Calls Show and SetProgress directly, so no engine work and no thread start, and
                // busy stays false.
                Show("Progress");
                SetProgress(0.46, "Copying files");
                shoot("4-progress");
                Find<TextBlock>("DoneTitle").Text = product.Name + " is ready";
                Find<TextBlock>("DoneText").Text = product["DoneText"];
                Find<Button>("LaunchButton").Content = "Open " + product.Name;
                Show("Done");
                shoot("5-done");
                // Only for products with restore points: RestartNeeded is turned on just for the
                // restart shot, then turned off again, and the Close label is put back so the
                // window is left as it was.
                if (product.RestorePoint) { engine.RestartNeeded = true; ShowRestart(); shoot("5b-restart"); engine.RestartNeeded = false; Find<Button>("DoneCloseButton").Content = "Close"; }
                Find<TextBlock>("FailedTitle").Text = "Setup couldn't finish";
                // Fixed sample text, because no real failure happens during rendering.
                Find<TextBlock>("FailedText").Text = product.Name + " could not be closed. Close it or restart your PC, then try again.";
                Show("Failed");
                shoot("6-failed");
            }
            else
            {
                // In uninstall mode ShowWelcome shows the Confirm page, so this first shot is the
                // confirmation.
                ShowWelcome();
                shoot("1-confirm");
                Find<TextBlock>("ProgressTitle").Text = "Removing " + product.Name;
                Show("Progress");
                SetProgress(0.62, "Removing files");
                shoot("2-progress");
                Find<TextBlock>("DoneTitle").Text = product.Name + " was removed";
                Find<TextBlock>("DoneText").Text = "You can install it again any time from downloads.example.";
                Find<Button>("LaunchButton").Visibility = Visibility.Collapsed;
                Show("Done");
                shoot("3-done");
                // The hook-notice variant is captured only for products that define a non-empty
                // UninstallHook.
                if (product["UninstallHook"].Length > 0)
                {
                    Find<TextBlock>("DoneText").Text = engine.HookNotice;
                    shoot("3b-done-cleanup-failed");
                }
            }
            // busy is false throughout rendering, so the Closing handler lets this close go
            // through.
            Close();
        }
    }
}
