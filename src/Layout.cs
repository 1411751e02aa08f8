/*
 * Holds the whole window as one XAML string: a rounded dark border whose resources define the
 * button, checkbox and text styles, over a grid with a 380-high art row and a 58-high footer row.
 * Five page grids (Welcome, Confirm, Progress, Done, Failed) each span both rows and repeat that
 * row split. All but Welcome start collapsed, so Welcome is the page shown first. The options
 * panel sits in row 0 over the art, and the title bar is declared last so it draws above whichever
 * page is visible.
 */
namespace Versus.Setup {
    /// <summary>
    /// Static holder with no state; its only member is the markup constant. Because that member is
    /// a const, its text is built into any assembly that reads it.
    /// </summary>
    static class Layout {
        /// <summary>
        /// Attributes use single quotes, so the verbatim string needs no doubled quote marks, and
        /// the root declares both XAML namespaces with no x:Class. StaticResource lookups resolve
        /// in document order while loading, so FocusRing must stay above the styles that use it,
        /// and Primary above Secondary, which is BasedOn it. Sans, Accent, OnAccent and Mono are
        /// DynamicResource keys not defined here; a key that cannot be found leaves its property at
        /// the default. The Footer setter puts each footer in row 1 without its own Grid.Row.
        /// </summary>
        internal const string Xaml = @"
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
</Border>";
    }
}
