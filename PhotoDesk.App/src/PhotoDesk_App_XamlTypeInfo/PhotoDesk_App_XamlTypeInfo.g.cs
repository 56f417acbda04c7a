namespace PhotoDesk.PhotoDesk_App_XamlTypeInfo;

internal partial class XamlTypeInfoProvider
{
    private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
    {
        global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;

        global::System.String typeName = _typeNameTable[typeIndex];
        global::System.Type   type     = _typeTable[typeIndex];

        switch (typeIndex)
        {
        case 0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));

                userType.Activator          = Activate_0_XamlControlsResources;
                userType.StaticInitializer  = StaticInitializer_0_XamlControlsResources;
                userType.DictionaryAdd      = MapAdd_0_XamlControlsResources;

                userType.AddMemberName("UseCompactResources");

                xamlType = userType;
            }

            break;

        case 1: // System.Object
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 2: // System.Double
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 3: // System.Int32
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 4: // Windows.UI.Color
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));

                userType.StaticInitializer  = StaticInitializer_4_Color;

                userType.AddMemberName("A");
                userType.AddMemberName("R");
                userType.AddMemberName("G");
                userType.AddMemberName("B");

                xamlType = userType;
            }

            break;

        case 5: // System.ValueType
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));

                userType.StaticInitializer  = StaticInitializer_5_ValueType;

                xamlType = userType;
            }

            break;

        case 6: // System.Byte
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));

                userType.StaticInitializer  = StaticInitializer_6_Byte;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 7: // PhotoDesk.Controls.CropControl
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));

                userType.Activator          = Activate_7_CropControl;
                userType.StaticInitializer  = StaticInitializer_7_CropControl;

                userType.AddMemberName("Selection");
                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 8: // System.Boolean
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 9: // PhotoDesk.NormRect
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));

                userType.StaticInitializer  = StaticInitializer_9_NormRect;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 10: // PhotoDesk.TimelineRowTemplateSelector
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.DataTemplateSelector"));

                userType.Activator          = Activate_10_TimelineRowTemplateSelector;
                userType.StaticInitializer  = StaticInitializer_10_TimelineRowTemplateSelector;

                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("RowTemplate");
                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 11: // System.String
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 12: // System.Char
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 13: // Microsoft.UI.Xaml.Controls.InfoBar
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_13_InfoBar;
                userType.StaticInitializer  = StaticInitializer_13_InfoBar;

                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                userType.AddMemberName("Content");
                userType.AddMemberName("IsClosable");
                userType.AddMemberName("ActionButton");
                userType.AddMemberName("CloseButtonCommand");
                userType.AddMemberName("CloseButtonCommandParameter");
                userType.AddMemberName("CloseButtonStyle");
                userType.AddMemberName("ContentTemplate");
                userType.AddMemberName("IconSource");
                userType.AddMemberName("IsIconVisible");
                userType.AddMemberName("IsOpen");
                userType.AddMemberName("Message");
                userType.AddMemberName("Severity");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Title");
                xamlType = userType;
            }

            break;

        case 14: // Microsoft.UI.Xaml.DependencyObject
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 15:
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 16: // System.Windows.Input.ICommand
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_16_ICommand;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 17: // Microsoft.UI.Xaml.Style
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 18: // Microsoft.UI.Xaml.DataTemplate
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 19: // System.Uri
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 20: // Microsoft.UI.Xaml.Controls.InfoBarSeverity
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_20_InfoBarSeverity;

                userType.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                userType.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                userType.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                userType.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                xamlType = userType;
            }

            break;

        case 21: // System.Enum
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));

                userType.StaticInitializer  = StaticInitializer_21_Enum;

                xamlType = userType;
            }

            break;

        case 22: // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_22_InfoBarTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 23: // Microsoft.UI.Xaml.Media.Brush
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 24: // PhotoDesk.Controls.PhotoTimeline
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));

                userType.Activator          = Activate_24_PhotoTimeline;
                userType.StaticInitializer  = StaticInitializer_24_PhotoTimeline;

                userType.AddMemberName("EmptyText");
                userType.AddMemberName("MonthSelection");
                userType.AddMemberName("AllSelected");
                userType.AddMemberName("Header");
                userType.AddMemberName("MinRating");
                userType.AddMemberName("CanFilterByRating");
                userType.AddMemberName("AllIds");
                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 25: // System.Nullable
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                userType.SetBoxedType(GetXamlTypeByName("Int32"));

                userType.BoxInstance        = userType.BoxType<int>;

                userType.StaticInitializer  = StaticInitializer_25_Nullable;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 26: // System.Void
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 27: // System.Collections.Generic.IReadOnlyList
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_27_IReadOnlyList;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 28: // PhotoDesk.Controls.ScanFrameEditor
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));

                userType.Activator          = Activate_28_ScanFrameEditor;
                userType.StaticInitializer  = StaticInitializer_28_ScanFrameEditor;

                userType.AddMemberName("Frames");
                userType.AddMemberName("SelectedIndex");
                userType.AddMemberName("IsNewFrameMode");
                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 29: // System.Collections.Generic.IReadOnlyList`1
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_29_IReadOnlyList;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 30: // PhotoDesk.Controls.SpeedGraph
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));

                userType.Activator          = Activate_30_SpeedGraph;
                userType.StaticInitializer  = StaticInitializer_30_SpeedGraph;

                userType.AddMemberName("Caption");
                userType.AddMemberName("GraphHeight");
                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 31: // System.Delegate
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 32: // Microsoft.UI.Xaml.Controls.NavigationView
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));

                userType.Activator          = Activate_32_NavigationView;
                userType.StaticInitializer  = StaticInitializer_32_NavigationView;

                userType.AddMemberName("PaneDisplayMode");
                userType.AddMemberName("OpenPaneLength");
                userType.AddMemberName("IsSettingsVisible");
                userType.AddMemberName("IsBackButtonVisible");
                userType.AddMemberName("IsTitleBarAutoPaddingEnabled");
                userType.AddMemberName("MenuItems");
                userType.AddMemberName("PaneFooter");
                userType.AddMemberName("AlwaysShowHeader");
                userType.AddMemberName("AutoSuggestBox");
                userType.AddMemberName("CompactModeThresholdWidth");
                userType.AddMemberName("CompactPaneLength");
                userType.AddMemberName("ContentOverlay");
                userType.AddMemberName("DisplayMode");
                userType.AddMemberName("ExpandedModeThresholdWidth");
                userType.AddMemberName("FooterMenuItems");
                userType.AddMemberName("FooterMenuItemsSource");
                userType.AddMemberName("Header");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("IsBackEnabled");
                userType.AddMemberName("IsPaneOpen");
                userType.AddMemberName("IsPaneToggleButtonVisible");
                userType.AddMemberName("IsPaneVisible");
                userType.AddMemberName("MenuItemContainerStyle");
                userType.AddMemberName("MenuItemContainerStyleSelector");
                userType.AddMemberName("MenuItemTemplate");
                userType.AddMemberName("MenuItemTemplateSelector");
                userType.AddMemberName("MenuItemsSource");
                userType.AddMemberName("OverflowLabelMode");
                userType.AddMemberName("PaneCustomContent");
                userType.AddMemberName("PaneHeader");
                userType.AddMemberName("PaneTitle");
                userType.AddMemberName("PaneToggleButtonStyle");
                userType.AddMemberName("SelectedItem");
                userType.AddMemberName("SelectionFollowsFocus");
                userType.AddMemberName("SettingsItem");
                userType.AddMemberName("ShoulderNavigationEnabled");
                userType.AddMemberName("TemplateSettings");
                xamlType = userType;
            }

            break;

        case 33: // Microsoft.UI.Xaml.Input.FocusNavigationDirection
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 34: // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_34_NavigationViewPaneDisplayMode;

                userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                userType.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                userType.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                userType.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                userType.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                xamlType = userType;
            }

            break;

        case 35: // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_35_NavigationViewBackButtonVisible;

                userType.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                userType.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                xamlType = userType;
            }

            break;

        case 36: // System.Collections.Generic.IList
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_36_IList;
                userType.CollectionAdd      = VectorAdd_36_IList;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 37: // Microsoft.UI.Xaml.Controls.IconSource
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 38: // Microsoft.UI.Xaml.Media.SolidColorBrush
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 39: // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_39_NavigationViewDisplayMode;

                userType.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                userType.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                userType.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                xamlType = userType;
            }

            break;

        case 40: // Microsoft.UI.Xaml.Controls.ContentDialog
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 41: // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_41_NavigationViewOverflowLabelMode;

                userType.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                userType.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                xamlType = userType;
            }

            break;

        case 42: // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_42_NavigationViewSelectionFollowsFocus;

                userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                userType.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                xamlType = userType;
            }

            break;

        case 43: // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_43_NavigationViewShoulderNavigationEnabled;

                userType.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                userType.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                userType.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                xamlType = userType;
            }

            break;

        case 44: // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_44_NavigationViewTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 45: // Microsoft.UI.Xaml.Controls.NavigationViewItem
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));

                userType.Activator          = Activate_45_NavigationViewItem;
                userType.StaticInitializer  = StaticInitializer_45_NavigationViewItem;

                userType.AddMemberName("Icon");
                userType.AddMemberName("SelectsOnInvoked");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("InfoBadge");
                userType.AddMemberName("CompactPaneLength");
                userType.AddMemberName("HasUnrealizedChildren");
                userType.AddMemberName("IsChildSelected");
                userType.AddMemberName("MenuItems");
                userType.AddMemberName("MenuItemsSource");
                xamlType = userType;
            }

            break;

        case 46: // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));

                userType.StaticInitializer  = StaticInitializer_46_NavigationViewItemBase;

                userType.AddMemberName("IsSelected");
                xamlType = userType;
            }

            break;

        case 47:
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 48: // Microsoft.UI.Xaml.Controls.InfoBadge
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_48_InfoBadge;
                userType.StaticInitializer  = StaticInitializer_48_InfoBadge;

                userType.AddMemberName("IconSource");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Value");
                xamlType = userType;
            }

            break;

        case 49: // Microsoft.UI.Xaml.Controls.NavigationViewItemHeader
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));

                userType.Activator          = Activate_49_NavigationViewItemHeader;
                userType.StaticInitializer  = StaticInitializer_49_NavigationViewItemHeader;

                xamlType = userType;
            }

            break;

        case 50: // Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_50_InfoBadgeTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 51: // Microsoft.UI.Xaml.Controls.PersonPicture
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_51_PersonPicture;
                userType.StaticInitializer  = StaticInitializer_51_PersonPicture;

                userType.AddMemberName("BadgeGlyph");
                userType.AddMemberName("BadgeImageSource");
                userType.AddMemberName("BadgeNumber");
                userType.AddMemberName("BadgeText");
                userType.AddMemberName("Contact");
                userType.AddMemberName("DisplayName");
                userType.AddMemberName("Initials");
                userType.AddMemberName("IsGroup");
                userType.AddMemberName("PreferSmallImage");
                userType.AddMemberName("ProfilePicture");
                userType.AddMemberName("TemplateSettings");
                xamlType = userType;
            }

            break;

        case 52:
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 53: // Windows.ApplicationModel.Contacts.Contact
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));

                userType.StaticInitializer  = StaticInitializer_53_Contact;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 54: // Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_54_PersonPictureTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 55: // Microsoft.UI.Xaml.Controls.ProgressBar
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));

                userType.Activator          = Activate_55_ProgressBar;
                userType.StaticInitializer  = StaticInitializer_55_ProgressBar;

                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("ShowError");
                userType.AddMemberName("ShowPaused");
                userType.AddMemberName("TemplateSettings");
                xamlType = userType;
            }

            break;

        case 56:
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 57: // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_57_ProgressBarTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 58: // Microsoft.UI.Xaml.Controls.ProgressRing
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_58_ProgressRing;
                userType.StaticInitializer  = StaticInitializer_58_ProgressRing;

                userType.AddMemberName("IsActive");
                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("Maximum");
                userType.AddMemberName("Minimum");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Value");
                xamlType = userType;
            }

            break;

        case 59: // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_59_ProgressRingTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 60: // PhotoDesk.MainWindow
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));

                userType.Activator          = Activate_60_MainWindow;
                userType.StaticInitializer  = StaticInitializer_60_MainWindow;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 61: // System.Int64
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 62: // PhotoDesk.Views.AlbumsPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_62_AlbumsPage;
                userType.StaticInitializer  = StaticInitializer_62_AlbumsPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 63: // System.TimeSpan
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 64: // Microsoft.UI.Xaml.Controls.NumberBox
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_64_NumberBox;
                userType.StaticInitializer  = StaticInitializer_64_NumberBox;

                userType.AddMemberName("Header");
                userType.AddMemberName("Minimum");
                userType.AddMemberName("Maximum");
                userType.AddMemberName("SpinButtonPlacementMode");
                userType.AddMemberName("AcceptsExpression");
                userType.AddMemberName("Description");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("IsWrapEnabled");
                userType.AddMemberName("LargeChange");
                userType.AddMemberName("NumberFormatter");
                userType.AddMemberName("PlaceholderText");
                userType.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                userType.AddMemberName("SelectionFlyout");
                userType.AddMemberName("SelectionHighlightColor");
                userType.AddMemberName("SmallChange");
                userType.AddMemberName("Text");
                userType.AddMemberName("TextReadingOrder");
                userType.AddMemberName("ValidationMode");
                userType.AddMemberName("Value");
                xamlType = userType;
            }

            break;

        case 65: // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_65_NumberBoxSpinButtonPlacementMode;

                userType.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                userType.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                userType.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                xamlType = userType;
            }

            break;

        case 66: // Windows.Globalization.NumberFormatting.INumberFormatter2
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_66_INumberFormatter2;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 67: // Windows.Globalization.ICurrencyAmount
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 68: // Windows.Globalization.INumberFormatter
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 69: // Windows.Globalization.NumberFormatting.INumberFormatterOptions
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 70: // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_70_NumberBoxValidationMode;

                userType.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                xamlType = userType;
            }

            break;

        case 71: // Microsoft.UI.Xaml.Controls.Expander
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));

                userType.Activator          = Activate_71_Expander;
                userType.StaticInitializer  = StaticInitializer_71_Expander;

                userType.AddMemberName("Header");
                userType.AddMemberName("ExpandDirection");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("HeaderTemplateSelector");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("TemplateSettings");
                xamlType = userType;
            }

            break;

        case 72: // Microsoft.UI.Xaml.Controls.ExpandDirection
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));

                userType.StaticInitializer  = StaticInitializer_72_ExpandDirection;

                userType.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                userType.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                xamlType = userType;
            }

            break;

        case 73: // Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_73_ExpanderTemplateSettings;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 74: // PhotoDesk.Views.BackupPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_74_BackupPage;
                userType.StaticInitializer  = StaticInitializer_74_BackupPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 75: // PhotoDesk.Views.BirthdayCardPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_75_BirthdayCardPage;
                userType.StaticInitializer  = StaticInitializer_75_BirthdayCardPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 76: // PhotoDesk.Views.BirthdaysPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_76_BirthdaysPage;
                userType.StaticInitializer  = StaticInitializer_76_BirthdaysPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 77: // PhotoDesk.Views.CullPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_77_CullPage;
                userType.StaticInitializer  = StaticInitializer_77_CullPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 78: // Microsoft.UI.Xaml.Controls.RadioButtons
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_78_RadioButtons;
                userType.StaticInitializer  = StaticInitializer_78_RadioButtons;

                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.RadioButtons.Items");
                userType.AddMemberName("Items");
                userType.AddMemberName("Header");
                userType.AddMemberName("MaxColumns");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("ItemTemplate");
                userType.AddMemberName("ItemsSource");
                userType.AddMemberName("SelectedIndex");
                userType.AddMemberName("SelectedItem");
                xamlType = userType;
            }

            break;

        case 79: // PhotoDesk.Views.DateFixPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_79_DateFixPage;
                userType.StaticInitializer  = StaticInitializer_79_DateFixPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 80: // PhotoDesk.Views.DeskPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_80_DeskPage;
                userType.StaticInitializer  = StaticInitializer_80_DeskPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 81: // PhotoDesk.Views.DuplicatesPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_81_DuplicatesPage;
                userType.StaticInitializer  = StaticInitializer_81_DuplicatesPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 82: // PhotoDesk.Views.FinderPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_82_FinderPage;
                userType.StaticInitializer  = StaticInitializer_82_FinderPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 83: // PhotoDesk.Views.GiftAlbumPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_83_GiftAlbumPage;
                userType.StaticInitializer  = StaticInitializer_83_GiftAlbumPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 84: // PhotoDesk.Views.HomePage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_84_HomePage;
                userType.StaticInitializer  = StaticInitializer_84_HomePage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 85: // Microsoft.UI.Xaml.Controls.WebView2
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));

                userType.Activator          = Activate_85_WebView2;
                userType.StaticInitializer  = StaticInitializer_85_WebView2;

                userType.AddMemberName("CanGoBack");
                userType.AddMemberName("CanGoForward");
                userType.AddMemberName("CoreWebView2");
                userType.AddMemberName("DefaultBackgroundColor");
                userType.AddMemberName("Source");
                xamlType = userType;
            }

            break;

        case 86: // System.DateTimeOffset
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 87: // Microsoft.Web.WebView2.Core.CoreWebView2
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));

                userType.StaticInitializer  = StaticInitializer_87_CoreWebView2;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 88:
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));

                userType.StaticInitializer  = StaticInitializer_88_Uri;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 89: // PhotoDesk.Views.MapPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_89_MapPage;
                userType.StaticInitializer  = StaticInitializer_89_MapPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 90: // Microsoft.UI.Xaml.Controls.SelectorBar
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_90_SelectorBar;
                userType.StaticInitializer  = StaticInitializer_90_SelectorBar;

                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.SelectorBar.Items");
                userType.AddMemberName("Items");
                userType.AddMemberName("SelectedItem");
                xamlType = userType;
            }

            break;

        case 91: // System.Collections.Generic.IList`1
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_91_IList;
                userType.CollectionAdd      = VectorAdd_91_IList;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 92: // Microsoft.UI.Xaml.Controls.SelectorBarItem
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer"));

                userType.Activator          = Activate_92_SelectorBarItem;
                userType.StaticInitializer  = StaticInitializer_92_SelectorBarItem;

                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                userType.AddMemberName("Text");
                userType.AddMemberName("Icon");
                xamlType = userType;
            }

            break;

        case 93: // Microsoft.UI.Xaml.Controls.ItemContainer
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_93_ItemContainer;
                userType.StaticInitializer  = StaticInitializer_93_ItemContainer;

                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                userType.AddMemberName("Child");
                userType.AddMemberName("IsSelected");
                xamlType = userType;
            }

            break;

        case 94: // PhotoDesk.Views.PeoplePage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_94_PeoplePage;
                userType.StaticInitializer  = StaticInitializer_94_PeoplePage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 95: // PhotoDesk.Views.PlaceholderPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_95_PlaceholderPage;
                userType.StaticInitializer  = StaticInitializer_95_PlaceholderPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 96: // PhotoDesk.Views.RestorePage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_96_RestorePage;
                userType.StaticInitializer  = StaticInitializer_96_RestorePage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 97: // PhotoDesk.Views.RestoreWizardPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_97_RestoreWizardPage;
                userType.StaticInitializer  = StaticInitializer_97_RestoreWizardPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 98: // PhotoDesk.Views.ScanPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_98_ScanPage;
                userType.StaticInitializer  = StaticInitializer_98_ScanPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 99: // Microsoft.UI.Xaml.Controls.DropDownButton
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));

                userType.Activator          = Activate_99_DropDownButton;
                userType.StaticInitializer  = StaticInitializer_99_DropDownButton;

                xamlType = userType;
            }

            break;

        case 100: // Microsoft.UI.Xaml.Controls.FontIconSource
            {
                xamlType = new XamlSystemBaseType(typeName, type);
            }

            break;

        case 101: // Microsoft.UI.Xaml.Controls.RatingControl
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));

                userType.Activator          = Activate_101_RatingControl;
                userType.StaticInitializer  = StaticInitializer_101_RatingControl;

                userType.AddMemberName("IsClearEnabled");
                userType.AddMemberName("Caption");
                userType.AddMemberName("InitialSetValue");
                userType.AddMemberName("IsReadOnly");
                userType.AddMemberName("ItemInfo");
                userType.AddMemberName("MaxRating");
                userType.AddMemberName("PlaceholderValue");
                userType.AddMemberName("Value");
                xamlType = userType;
            }

            break;

        case 102: // Microsoft.UI.Xaml.Controls.RatingItemInfo
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.StaticInitializer  = StaticInitializer_102_RatingItemInfo;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;

        case 103: // PhotoDesk.Views.SearchPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_103_SearchPage;
                userType.StaticInitializer  = StaticInitializer_103_SearchPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 104: // PhotoDesk.Views.SettingsPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_104_SettingsPage;
                userType.StaticInitializer  = StaticInitializer_104_SettingsPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 105: // PhotoDesk.Views.TimelinePage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_105_TimelinePage;
                userType.StaticInitializer  = StaticInitializer_105_TimelinePage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 106: // PhotoDesk.Views.UploadPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_106_UploadPage;
                userType.StaticInitializer  = StaticInitializer_106_UploadPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 107: // PhotoDesk.Views.UtilitiesPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_107_UtilitiesPage;
                userType.StaticInitializer  = StaticInitializer_107_UtilitiesPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 108: // PhotoDesk.Views.ViewerPage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_108_ViewerPage;
                userType.StaticInitializer  = StaticInitializer_108_ViewerPage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 109: // PhotoDesk.Views.WelcomePage
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));

                userType.Activator          = Activate_109_WelcomePage;
                userType.StaticInitializer  = StaticInitializer_109_WelcomePage;

                userType.SetIsLocalType();
                xamlType = userType;
            }

            break;

        case 110: // Microsoft.UI.Xaml.Controls.TreeViewNode
            {
                var userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));

                userType.Activator          = Activate_110_TreeViewNode;
                userType.StaticInitializer  = StaticInitializer_110_TreeViewNode;

                userType.AddMemberName("Children");
                userType.AddMemberName("Content");
                userType.AddMemberName("Depth");
                userType.AddMemberName("HasChildren");
                userType.AddMemberName("HasUnrealizedChildren");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("Parent");
                userType.SetIsBindable();
                xamlType = userType;
            }

            break;

        case 111:
            {
                var userType = new XamlUserType(this, typeName, type, null);

                userType.StaticInitializer  = StaticInitializer_111_IList;
                userType.CollectionAdd      = VectorAdd_111_IList;

                userType.SetIsReturnTypeStub();
                xamlType = userType;
            }

            break;
        }

        return xamlType;
    }
}
