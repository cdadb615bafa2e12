#pragma warning disable 1591

namespace mimeNo.mimeNo_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlTypeInfoProvider
    {
        private string[] _typeNameTable = null;
        private global::System.Type[] _typeTable = null;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType userType = xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherType = CheckOtherMetadataProvidersForType(type);
                    if (otherType != null)
                    {
                        if (otherType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType userType = xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherType = CheckOtherMetadataProvidersForName(typeName);
                    if (otherType != null)
                    {
                        if (otherType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        void InitTypeTables()
        {
            _typeNameTable = new string[81];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[6] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[8] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[9] = "Microsoft.UI.Xaml.Media.RadialGradientBrush";
            _typeNameTable[10] = "Microsoft.UI.Xaml.Media.XamlCompositionBrushBase";
            _typeNameTable[11] = "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>";
            _typeNameTable[12] = "Microsoft.UI.Xaml.Media.GradientStop";
            _typeNameTable[13] = "Windows.Foundation.Point";
            _typeNameTable[14] = "Double";
            _typeNameTable[15] = "Microsoft.UI.Composition.CompositionColorSpace";
            _typeNameTable[16] = "System.Enum";
            _typeNameTable[17] = "System.ValueType";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Media.BrushMappingMode";
            _typeNameTable[19] = "Microsoft.UI.Xaml.Media.GradientSpreadMethod";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[21] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[22] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[23] = "mimeNo.MainWindow";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.Frame";
            _typeNameTable[26] = "Microsoft.UI.Xaml.Controls.StackPanel";
            _typeNameTable[27] = "mimeNo.UI.Controls.KeyboardLangSwitcher";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[29] = "mimeNo.UI.Controls.QuickAppsRow";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[31] = "mimeNo.UI.Dialogs.ApiKeySetupDialog";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.ContentDialog";
            _typeNameTable[33] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[34] = "mimeNo.UI.Dialogs.CustomerSetPinDialog";
            _typeNameTable[35] = "mimeNo.UI.Dialogs.OperatorPinDialog";
            _typeNameTable[36] = "mimeNo.Core.Models.VerifyPinResponse";
            _typeNameTable[37] = "mimeNo.UI.GameToastWindow";
            _typeNameTable[38] = "mimeNo.UI.HudWindow";
            _typeNameTable[39] = "mimeNo.UI.MaintenanceBadgeWindow";
            _typeNameTable[40] = "mimeNo.UI.Pages.AgentSettingsPage";
            _typeNameTable[41] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.ItemsRepeater";
            _typeNameTable[43] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[44] = "Microsoft.UI.Xaml.Controls.Layout";
            _typeNameTable[45] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[46] = "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Controls.ItemsSourceView";
            _typeNameTable[48] = "Microsoft.UI.Xaml.Controls.UniformGridLayout";
            _typeNameTable[49] = "Microsoft.UI.Xaml.Controls.VirtualizingLayout";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Controls.Orientation";
            _typeNameTable[51] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification";
            _typeNameTable[52] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch";
            _typeNameTable[53] = "Int32";
            _typeNameTable[54] = "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation";
            _typeNameTable[55] = "mimeNo.UI.Pages.DashboardContentPage";
            _typeNameTable[56] = "mimeNo.UI.Pages.GameControlPage";
            _typeNameTable[57] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[58] = "mimeNo.UI.Pages.GamesContentPage";
            _typeNameTable[59] = "mimeNo.UI.Pages.LeadersContentPage";
            _typeNameTable[60] = "mimeNo.UI.Pages.LockScreen";
            _typeNameTable[61] = "mimeNo.UI.Pages.LoginPage";
            _typeNameTable[62] = "mimeNo.UI.ViewModels.LoginViewModel";
            _typeNameTable[63] = "mimeNo.UI.Pages.OperatorPanelPage";
            _typeNameTable[64] = "mimeNo.UI.Pages.OrdersContentPage";
            _typeNameTable[65] = "mimeNo.UI.Pages.ProfileContentPage";
            _typeNameTable[66] = "mimeNo.UI.Pages.ProvisioningRequiredPage";
            _typeNameTable[67] = "mimeNo.UI.Pages.RedesignPlaceholderPage";
            _typeNameTable[68] = "mimeNo.UI.Pages.RewardsContentPage";
            _typeNameTable[69] = "mimeNo.UI.Pages.SessionEndingPage";
            _typeNameTable[70] = "mimeNo.UI.Pages.ShellPage";
            _typeNameTable[71] = "mimeNo.UI.Pages.ShopContentPage";
            _typeNameTable[72] = "mimeNo.UI.Pages.SplashPage";
            _typeNameTable[73] = "mimeNo.UI.Pages.StationUnauthorizedPage";
            _typeNameTable[74] = "mimeNo.UI.Pages.TournamentsContentPage";
            _typeNameTable[75] = "mimeNo.UI.Pages.WalletContentPage";
            _typeNameTable[76] = "Windows.UI.Color";
            _typeNameTable[77] = "Byte";
            _typeNameTable[78] = "mimeNo.UI.WindowSwitcherWindow";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[80] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new global::System.Type[81];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(object);
            _typeTable[3] = typeof(bool);
            _typeTable[4] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[6] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[9] = typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Media.XamlCompositionBrushBase);
            _typeTable[11] = typeof(global::Windows.Foundation.Collections.IObservableVector<global::Microsoft.UI.Xaml.Media.GradientStop>);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.Media.GradientStop);
            _typeTable[13] = typeof(global::Windows.Foundation.Point);
            _typeTable[14] = typeof(double);
            _typeTable[15] = typeof(global::Microsoft.UI.Composition.CompositionColorSpace);
            _typeTable[16] = typeof(global::System.Enum);
            _typeTable[17] = typeof(global::System.ValueType);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Media.BrushMappingMode);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Media.GradientSpreadMethod);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[23] = typeof(global::mimeNo.MainWindow);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.Frame);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Controls.StackPanel);
            _typeTable[27] = typeof(global::mimeNo.UI.Controls.KeyboardLangSwitcher);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[29] = typeof(global::mimeNo.UI.Controls.QuickAppsRow);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[31] = typeof(global::mimeNo.UI.Dialogs.ApiKeySetupDialog);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog);
            _typeTable[33] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[34] = typeof(global::mimeNo.UI.Dialogs.CustomerSetPinDialog);
            _typeTable[35] = typeof(global::mimeNo.UI.Dialogs.OperatorPinDialog);
            _typeTable[36] = typeof(global::mimeNo.Core.Models.VerifyPinResponse);
            _typeTable[37] = typeof(global::mimeNo.UI.GameToastWindow);
            _typeTable[38] = typeof(global::mimeNo.UI.HudWindow);
            _typeTable[39] = typeof(global::mimeNo.UI.MaintenanceBadgeWindow);
            _typeTable[40] = typeof(global::mimeNo.UI.Pages.AgentSettingsPage);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.Layout);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Controls.Orientation);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification);
            _typeTable[52] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch);
            _typeTable[53] = typeof(int);
            _typeTable[54] = typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation);
            _typeTable[55] = typeof(global::mimeNo.UI.Pages.DashboardContentPage);
            _typeTable[56] = typeof(global::mimeNo.UI.Pages.GameControlPage);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[58] = typeof(global::mimeNo.UI.Pages.GamesContentPage);
            _typeTable[59] = typeof(global::mimeNo.UI.Pages.LeadersContentPage);
            _typeTable[60] = typeof(global::mimeNo.UI.Pages.LockScreen);
            _typeTable[61] = typeof(global::mimeNo.UI.Pages.LoginPage);
            _typeTable[62] = typeof(global::mimeNo.UI.ViewModels.LoginViewModel);
            _typeTable[63] = typeof(global::mimeNo.UI.Pages.OperatorPanelPage);
            _typeTable[64] = typeof(global::mimeNo.UI.Pages.OrdersContentPage);
            _typeTable[65] = typeof(global::mimeNo.UI.Pages.ProfileContentPage);
            _typeTable[66] = typeof(global::mimeNo.UI.Pages.ProvisioningRequiredPage);
            _typeTable[67] = typeof(global::mimeNo.UI.Pages.RedesignPlaceholderPage);
            _typeTable[68] = typeof(global::mimeNo.UI.Pages.RewardsContentPage);
            _typeTable[69] = typeof(global::mimeNo.UI.Pages.SessionEndingPage);
            _typeTable[70] = typeof(global::mimeNo.UI.Pages.ShellPage);
            _typeTable[71] = typeof(global::mimeNo.UI.Pages.ShopContentPage);
            _typeTable[72] = typeof(global::mimeNo.UI.Pages.SplashPage);
            _typeTable[73] = typeof(global::mimeNo.UI.Pages.StationUnauthorizedPage);
            _typeTable[74] = typeof(global::mimeNo.UI.Pages.TournamentsContentPage);
            _typeTable[75] = typeof(global::mimeNo.UI.Pages.WalletContentPage);
            _typeTable[76] = typeof(global::Windows.UI.Color);
            _typeTable[77] = typeof(byte);
            _typeTable[78] = typeof(global::mimeNo.UI.WindowSwitcherWindow);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[80] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

        int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if(string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for(int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i] )
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_5_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        private object Activate_9_RadialGradientBrush() { return new global::Microsoft.UI.Xaml.Media.RadialGradientBrush(); }
        private object Activate_20_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_23_MainWindow() { return new global::mimeNo.MainWindow(); }
        private object Activate_27_KeyboardLangSwitcher() { return new global::mimeNo.UI.Controls.KeyboardLangSwitcher(); }
        private object Activate_29_QuickAppsRow() { return new global::mimeNo.UI.Controls.QuickAppsRow(); }
        private object Activate_31_ApiKeySetupDialog() { return new global::mimeNo.UI.Dialogs.ApiKeySetupDialog(); }
        private object Activate_34_CustomerSetPinDialog() { return new global::mimeNo.UI.Dialogs.CustomerSetPinDialog(); }
        private object Activate_35_OperatorPinDialog() { return new global::mimeNo.UI.Dialogs.OperatorPinDialog(); }
        private object Activate_36_VerifyPinResponse() { return new global::mimeNo.Core.Models.VerifyPinResponse(); }
        private object Activate_37_GameToastWindow() { return new global::mimeNo.UI.GameToastWindow(); }
        private object Activate_38_HudWindow() { return new global::mimeNo.UI.HudWindow(); }
        private object Activate_39_MaintenanceBadgeWindow() { return new global::mimeNo.UI.MaintenanceBadgeWindow(); }
        private object Activate_40_AgentSettingsPage() { return new global::mimeNo.UI.Pages.AgentSettingsPage(); }
        private object Activate_42_ItemsRepeater() { return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater(); }
        private object Activate_46_ItemCollectionTransitionProvider() { return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider(); }
        private object Activate_48_UniformGridLayout() { return new global::Microsoft.UI.Xaml.Controls.UniformGridLayout(); }
        private object Activate_49_VirtualizingLayout() { return new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout(); }
        private object Activate_55_DashboardContentPage() { return new global::mimeNo.UI.Pages.DashboardContentPage(); }
        private object Activate_56_GameControlPage() { return new global::mimeNo.UI.Pages.GameControlPage(); }
        private object Activate_58_GamesContentPage() { return new global::mimeNo.UI.Pages.GamesContentPage(); }
        private object Activate_59_LeadersContentPage() { return new global::mimeNo.UI.Pages.LeadersContentPage(); }
        private object Activate_60_LockScreen() { return new global::mimeNo.UI.Pages.LockScreen(); }
        private object Activate_61_LoginPage() { return new global::mimeNo.UI.Pages.LoginPage(); }
        private object Activate_62_LoginViewModel() { return new global::mimeNo.UI.ViewModels.LoginViewModel(); }
        private object Activate_63_OperatorPanelPage() { return new global::mimeNo.UI.Pages.OperatorPanelPage(); }
        private object Activate_64_OrdersContentPage() { return new global::mimeNo.UI.Pages.OrdersContentPage(); }
        private object Activate_65_ProfileContentPage() { return new global::mimeNo.UI.Pages.ProfileContentPage(); }
        private object Activate_66_ProvisioningRequiredPage() { return new global::mimeNo.UI.Pages.ProvisioningRequiredPage(); }
        private object Activate_67_RedesignPlaceholderPage() { return new global::mimeNo.UI.Pages.RedesignPlaceholderPage(); }
        private object Activate_68_RewardsContentPage() { return new global::mimeNo.UI.Pages.RewardsContentPage(); }
        private object Activate_69_SessionEndingPage() { return new global::mimeNo.UI.Pages.SessionEndingPage(); }
        private object Activate_70_ShellPage() { return new global::mimeNo.UI.Pages.ShellPage(); }
        private object Activate_71_ShopContentPage() { return new global::mimeNo.UI.Pages.ShopContentPage(); }
        private object Activate_72_SplashPage() { return new global::mimeNo.UI.Pages.SplashPage(); }
        private object Activate_73_StationUnauthorizedPage() { return new global::mimeNo.UI.Pages.StationUnauthorizedPage(); }
        private object Activate_74_TournamentsContentPage() { return new global::mimeNo.UI.Pages.TournamentsContentPage(); }
        private object Activate_75_WalletContentPage() { return new global::mimeNo.UI.Pages.WalletContentPage(); }
        private object Activate_78_WindowSwitcherWindow() { return new global::mimeNo.UI.WindowSwitcherWindow(); }
        private object Activate_79_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }

        private void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        private void StaticInitializer_5_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
        private void StaticInitializer_7_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_9_RadialGradientBrush()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush).TypeHandle);
        }
        private void StaticInitializer_11_IObservableVector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Foundation.Collections.IObservableVector<global::Microsoft.UI.Xaml.Media.GradientStop>).TypeHandle);
        }
        private void StaticInitializer_15_CompositionColorSpace()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionColorSpace).TypeHandle);
        }
        private void StaticInitializer_16_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        private void StaticInitializer_17_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        private void StaticInitializer_20_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        private void StaticInitializer_22_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_23_MainWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.MainWindow).TypeHandle);
        }
        private void StaticInitializer_27_KeyboardLangSwitcher()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Controls.KeyboardLangSwitcher).TypeHandle);
        }
        private void StaticInitializer_29_QuickAppsRow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Controls.QuickAppsRow).TypeHandle);
        }
        private void StaticInitializer_30_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
        private void StaticInitializer_31_ApiKeySetupDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Dialogs.ApiKeySetupDialog).TypeHandle);
        }
        private void StaticInitializer_34_CustomerSetPinDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Dialogs.CustomerSetPinDialog).TypeHandle);
        }
        private void StaticInitializer_35_OperatorPinDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Dialogs.OperatorPinDialog).TypeHandle);
        }
        private void StaticInitializer_36_VerifyPinResponse()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.Core.Models.VerifyPinResponse).TypeHandle);
        }
        private void StaticInitializer_37_GameToastWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.GameToastWindow).TypeHandle);
        }
        private void StaticInitializer_38_HudWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.HudWindow).TypeHandle);
        }
        private void StaticInitializer_39_MaintenanceBadgeWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.MaintenanceBadgeWindow).TypeHandle);
        }
        private void StaticInitializer_40_AgentSettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.AgentSettingsPage).TypeHandle);
        }
        private void StaticInitializer_42_ItemsRepeater()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }
        private void StaticInitializer_44_Layout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }
        private void StaticInitializer_46_ItemCollectionTransitionProvider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }
        private void StaticInitializer_47_ItemsSourceView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }
        private void StaticInitializer_48_UniformGridLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout).TypeHandle);
        }
        private void StaticInitializer_49_VirtualizingLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle);
        }
        private void StaticInitializer_51_UniformGridLayoutItemsJustification()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification).TypeHandle);
        }
        private void StaticInitializer_52_UniformGridLayoutItemsStretch()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch).TypeHandle);
        }
        private void StaticInitializer_54_IndexBasedLayoutOrientation()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle);
        }
        private void StaticInitializer_55_DashboardContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.DashboardContentPage).TypeHandle);
        }
        private void StaticInitializer_56_GameControlPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.GameControlPage).TypeHandle);
        }
        private void StaticInitializer_57_CornerRadius()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }
        private void StaticInitializer_58_GamesContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.GamesContentPage).TypeHandle);
        }
        private void StaticInitializer_59_LeadersContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.LeadersContentPage).TypeHandle);
        }
        private void StaticInitializer_60_LockScreen()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.LockScreen).TypeHandle);
        }
        private void StaticInitializer_61_LoginPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.LoginPage).TypeHandle);
        }
        private void StaticInitializer_62_LoginViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.ViewModels.LoginViewModel).TypeHandle);
        }
        private void StaticInitializer_63_OperatorPanelPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.OperatorPanelPage).TypeHandle);
        }
        private void StaticInitializer_64_OrdersContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.OrdersContentPage).TypeHandle);
        }
        private void StaticInitializer_65_ProfileContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.ProfileContentPage).TypeHandle);
        }
        private void StaticInitializer_66_ProvisioningRequiredPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.ProvisioningRequiredPage).TypeHandle);
        }
        private void StaticInitializer_67_RedesignPlaceholderPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.RedesignPlaceholderPage).TypeHandle);
        }
        private void StaticInitializer_68_RewardsContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.RewardsContentPage).TypeHandle);
        }
        private void StaticInitializer_69_SessionEndingPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.SessionEndingPage).TypeHandle);
        }
        private void StaticInitializer_70_ShellPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.ShellPage).TypeHandle);
        }
        private void StaticInitializer_71_ShopContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.ShopContentPage).TypeHandle);
        }
        private void StaticInitializer_72_SplashPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.SplashPage).TypeHandle);
        }
        private void StaticInitializer_73_StationUnauthorizedPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.StationUnauthorizedPage).TypeHandle);
        }
        private void StaticInitializer_74_TournamentsContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.TournamentsContentPage).TypeHandle);
        }
        private void StaticInitializer_75_WalletContentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.Pages.WalletContentPage).TypeHandle);
        }
        private void StaticInitializer_76_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
        private void StaticInitializer_77_Byte()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(byte).TypeHandle);
        }
        private void StaticInitializer_78_WindowSwitcherWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::mimeNo.UI.WindowSwitcherWindow).TypeHandle);
        }
        private void StaticInitializer_79_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }
        private void StaticInitializer_80_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }

        private void MapAdd_0_XamlControlsResources(object instance, object key, object item)
        {
            var that = ((global::System.Collections.Generic.IDictionary<object, object>)(instance));
            object k0 = key;
            object i0 = item;
            that.Add(k0, i0);
        }

        private void VectorAdd_11_IObservableVector(object instance, object item)
        {
            var that = ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Media.GradientStop>)(instance));
            global::Microsoft.UI.Xaml.Media.GradientStop i0 = ((global::Microsoft.UI.Xaml.Media.GradientStop)(item));
            that.Add(i0);
        }

        private void VectorAdd_80_IList(object instance, object item)
        {
            var that = ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)(instance));
            global::Microsoft.UI.Xaml.Controls.TreeViewNode i0 = ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)(item));
            that.Add(i0);
        }

        #pragma warning disable 0169 // Disable unused method warning for potentially unused activators, initializers, and add methods.
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch(typeIndex)
            {
            case 0:        // Microsoft.UI.Xaml.Controls.XamlControlsResources
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                xamlType.Activator = Activate_0_XamlControlsResources;
                xamlType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                xamlType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("UseCompactResources");
                break;
            case 1:        // Microsoft.UI.Xaml.ResourceDictionary
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 2:        // Object
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 3:        // Boolean
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 4:        // Microsoft.UI.Xaml.Controls.Button
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 5:        // Microsoft.UI.Xaml.Controls.ProgressBar
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                xamlType.Activator = Activate_5_ProgressBar;
                xamlType.StaticInitializer = StaticInitializer_5_ProgressBar;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsIndeterminate");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ShowError");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ShowPaused");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("TemplateSettings");
                break;
            case 6:        // Microsoft.UI.Xaml.Controls.Primitives.RangeBase
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 7:        // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType.StaticInitializer = StaticInitializer_7_ProgressBarTemplateSettings;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 8:        // Microsoft.UI.Xaml.DependencyObject
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 9:        // Microsoft.UI.Xaml.Media.RadialGradientBrush
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                xamlType.Activator = Activate_9_RadialGradientBrush;
                xamlType.StaticInitializer = StaticInitializer_9_RadialGradientBrush;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetContentPropertyName("Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("GradientStops");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Center");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("RadiusX");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("RadiusY");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("GradientOrigin");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("InterpolationSpace");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MappingMode");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("SpreadMethod");
                break;
            case 10:        // Microsoft.UI.Xaml.Media.XamlCompositionBrushBase
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 11:        // Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                xamlType.StaticInitializer = StaticInitializer_11_IObservableVector;
                xamlType.CollectionAdd = VectorAdd_11_IObservableVector;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 12:        // Microsoft.UI.Xaml.Media.GradientStop
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 13:        // Windows.Foundation.Point
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 14:        // Double
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 15:        // Microsoft.UI.Composition.CompositionColorSpace
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                xamlType.StaticInitializer = StaticInitializer_15_CompositionColorSpace;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Auto", global::Microsoft.UI.Composition.CompositionColorSpace.Auto);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Hsl", global::Microsoft.UI.Composition.CompositionColorSpace.Hsl);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Rgb", global::Microsoft.UI.Composition.CompositionColorSpace.Rgb);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("HslLinear", global::Microsoft.UI.Composition.CompositionColorSpace.HslLinear);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("RgbLinear", global::Microsoft.UI.Composition.CompositionColorSpace.RgbLinear);
                break;
            case 16:        // System.Enum
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                xamlType.StaticInitializer = StaticInitializer_16_Enum;
                break;
            case 17:        // System.ValueType
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                xamlType.StaticInitializer = StaticInitializer_17_ValueType;
                break;
            case 18:        // Microsoft.UI.Xaml.Media.BrushMappingMode
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 19:        // Microsoft.UI.Xaml.Media.GradientSpreadMethod
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 20:        // Microsoft.UI.Xaml.Controls.ProgressRing
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType.Activator = Activate_20_ProgressRing;
                xamlType.StaticInitializer = StaticInitializer_20_ProgressRing;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsActive");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsIndeterminate");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Maximum");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Minimum");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("TemplateSettings");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Value");
                break;
            case 21:        // Microsoft.UI.Xaml.Controls.Control
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 22:        // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType.StaticInitializer = StaticInitializer_22_ProgressRingTemplateSettings;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 23:        // mimeNo.MainWindow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType.Activator = Activate_23_MainWindow;
                xamlType.StaticInitializer = StaticInitializer_23_MainWindow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("AppFrame");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ToastContainer");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 24:        // Microsoft.UI.Xaml.Window
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 25:        // Microsoft.UI.Xaml.Controls.Frame
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 26:        // Microsoft.UI.Xaml.Controls.StackPanel
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 27:        // mimeNo.UI.Controls.KeyboardLangSwitcher
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType.Activator = Activate_27_KeyboardLangSwitcher;
                xamlType.StaticInitializer = StaticInitializer_27_KeyboardLangSwitcher;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("AutoHideWhenSingle");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 28:        // Microsoft.UI.Xaml.Controls.UserControl
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 29:        // mimeNo.UI.Controls.QuickAppsRow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType.Activator = Activate_29_QuickAppsRow;
                xamlType.StaticInitializer = StaticInitializer_29_QuickAppsRow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 30:        // Microsoft.UI.Xaml.Thickness
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                xamlType.StaticInitializer = StaticInitializer_30_Thickness;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Left");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Top");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Right");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Bottom");
                break;
            case 31:        // mimeNo.UI.Dialogs.ApiKeySetupDialog
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                xamlType.Activator = Activate_31_ApiKeySetupDialog;
                xamlType.StaticInitializer = StaticInitializer_31_ApiKeySetupDialog;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 32:        // Microsoft.UI.Xaml.Controls.ContentDialog
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 33:        // Microsoft.UI.Xaml.Controls.ContentControl
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 34:        // mimeNo.UI.Dialogs.CustomerSetPinDialog
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                xamlType.Activator = Activate_34_CustomerSetPinDialog;
                xamlType.StaticInitializer = StaticInitializer_34_CustomerSetPinDialog;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("PinSet");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 35:        // mimeNo.UI.Dialogs.OperatorPinDialog
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                xamlType.Activator = Activate_35_OperatorPinDialog;
                xamlType.StaticInitializer = StaticInitializer_35_OperatorPinDialog;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("VerifiedOperator");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 36:        // mimeNo.Core.Models.VerifyPinResponse
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                xamlType.StaticInitializer = StaticInitializer_36_VerifyPinResponse;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 37:        // mimeNo.UI.GameToastWindow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType.Activator = Activate_37_GameToastWindow;
                xamlType.StaticInitializer = StaticInitializer_37_GameToastWindow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 38:        // mimeNo.UI.HudWindow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType.Activator = Activate_38_HudWindow;
                xamlType.StaticInitializer = StaticInitializer_38_HudWindow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsShown");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 39:        // mimeNo.UI.MaintenanceBadgeWindow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType.Activator = Activate_39_MaintenanceBadgeWindow;
                xamlType.StaticInitializer = StaticInitializer_39_MaintenanceBadgeWindow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsShown");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 40:        // mimeNo.UI.Pages.AgentSettingsPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_40_AgentSettingsPage;
                xamlType.StaticInitializer = StaticInitializer_40_AgentSettingsPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 41:        // Microsoft.UI.Xaml.Controls.Page
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 42:        // Microsoft.UI.Xaml.Controls.ItemsRepeater
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                xamlType.Activator = Activate_42_ItemsRepeater;
                xamlType.StaticInitializer = StaticInitializer_42_ItemsRepeater;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemTemplate");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Layout");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Background");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("HorizontalCacheLength");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemTransitionProvider");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemsSource");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemsSourceView");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("VerticalCacheLength");
                break;
            case 43:        // Microsoft.UI.Xaml.FrameworkElement
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 44:        // Microsoft.UI.Xaml.Controls.Layout
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType.StaticInitializer = StaticInitializer_44_Layout;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IndexBasedLayoutOrientation");
                break;
            case 45:        // Microsoft.UI.Xaml.Media.Brush
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 46:        // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                xamlType.StaticInitializer = StaticInitializer_46_ItemCollectionTransitionProvider;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 47:        // Microsoft.UI.Xaml.Controls.ItemsSourceView
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                xamlType.StaticInitializer = StaticInitializer_47_ItemsSourceView;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 48:        // Microsoft.UI.Xaml.Controls.UniformGridLayout
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                xamlType.Activator = Activate_48_UniformGridLayout;
                xamlType.StaticInitializer = StaticInitializer_48_UniformGridLayout;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Orientation");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MinItemWidth");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MinItemHeight");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MinColumnSpacing");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MinRowSpacing");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemsJustification");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ItemsStretch");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("MaximumRowsOrColumns");
                break;
            case 49:        // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"));
                xamlType.Activator = Activate_49_VirtualizingLayout;
                xamlType.StaticInitializer = StaticInitializer_49_VirtualizingLayout;
                break;
            case 50:        // Microsoft.UI.Xaml.Controls.Orientation
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 51:        // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                xamlType.StaticInitializer = StaticInitializer_51_UniformGridLayoutItemsJustification;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Start", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Start);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Center);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("End", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.End);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("SpaceAround", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceAround);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("SpaceBetween", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceBetween);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("SpaceEvenly", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceEvenly);
                break;
            case 52:        // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                xamlType.StaticInitializer = StaticInitializer_52_UniformGridLayoutItemsStretch;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.None);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Fill", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Fill);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("Uniform", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Uniform);
                break;
            case 53:        // Int32
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            case 54:        // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                xamlType.StaticInitializer = StaticInitializer_54_IndexBasedLayoutOrientation;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                break;
            case 55:        // mimeNo.UI.Pages.DashboardContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_55_DashboardContentPage;
                xamlType.StaticInitializer = StaticInitializer_55_DashboardContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 56:        // mimeNo.UI.Pages.GameControlPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_56_GameControlPage;
                xamlType.StaticInitializer = StaticInitializer_56_GameControlPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 57:        // Microsoft.UI.Xaml.CornerRadius
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                xamlType.StaticInitializer = StaticInitializer_57_CornerRadius;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("TopLeft");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("TopRight");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("BottomRight");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("BottomLeft");
                break;
            case 58:        // mimeNo.UI.Pages.GamesContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_58_GamesContentPage;
                xamlType.StaticInitializer = StaticInitializer_58_GamesContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 59:        // mimeNo.UI.Pages.LeadersContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_59_LeadersContentPage;
                xamlType.StaticInitializer = StaticInitializer_59_LeadersContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 60:        // mimeNo.UI.Pages.LockScreen
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_60_LockScreen;
                xamlType.StaticInitializer = StaticInitializer_60_LockScreen;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 61:        // mimeNo.UI.Pages.LoginPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_61_LoginPage;
                xamlType.StaticInitializer = StaticInitializer_61_LoginPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("ViewModel");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 62:        // mimeNo.UI.ViewModels.LoginViewModel
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                xamlType.StaticInitializer = StaticInitializer_62_LoginViewModel;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 63:        // mimeNo.UI.Pages.OperatorPanelPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_63_OperatorPanelPage;
                xamlType.StaticInitializer = StaticInitializer_63_OperatorPanelPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 64:        // mimeNo.UI.Pages.OrdersContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_64_OrdersContentPage;
                xamlType.StaticInitializer = StaticInitializer_64_OrdersContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 65:        // mimeNo.UI.Pages.ProfileContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_65_ProfileContentPage;
                xamlType.StaticInitializer = StaticInitializer_65_ProfileContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 66:        // mimeNo.UI.Pages.ProvisioningRequiredPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_66_ProvisioningRequiredPage;
                xamlType.StaticInitializer = StaticInitializer_66_ProvisioningRequiredPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 67:        // mimeNo.UI.Pages.RedesignPlaceholderPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_67_RedesignPlaceholderPage;
                xamlType.StaticInitializer = StaticInitializer_67_RedesignPlaceholderPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 68:        // mimeNo.UI.Pages.RewardsContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_68_RewardsContentPage;
                xamlType.StaticInitializer = StaticInitializer_68_RewardsContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 69:        // mimeNo.UI.Pages.SessionEndingPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_69_SessionEndingPage;
                xamlType.StaticInitializer = StaticInitializer_69_SessionEndingPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 70:        // mimeNo.UI.Pages.ShellPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_70_ShellPage;
                xamlType.StaticInitializer = StaticInitializer_70_ShellPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 71:        // mimeNo.UI.Pages.ShopContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_71_ShopContentPage;
                xamlType.StaticInitializer = StaticInitializer_71_ShopContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 72:        // mimeNo.UI.Pages.SplashPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_72_SplashPage;
                xamlType.StaticInitializer = StaticInitializer_72_SplashPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 73:        // mimeNo.UI.Pages.StationUnauthorizedPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_73_StationUnauthorizedPage;
                xamlType.StaticInitializer = StaticInitializer_73_StationUnauthorizedPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 74:        // mimeNo.UI.Pages.TournamentsContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_74_TournamentsContentPage;
                xamlType.StaticInitializer = StaticInitializer_74_TournamentsContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 75:        // mimeNo.UI.Pages.WalletContentPage
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType.Activator = Activate_75_WalletContentPage;
                xamlType.StaticInitializer = StaticInitializer_75_WalletContentPage;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 76:        // Windows.UI.Color
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                xamlType.StaticInitializer = StaticInitializer_76_Color;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("A");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("R");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("G");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("B");
                break;
            case 77:        // Byte
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                xamlType.StaticInitializer = StaticInitializer_77_Byte;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            case 78:        // mimeNo.UI.WindowSwitcherWindow
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType.Activator = Activate_78_WindowSwitcherWindow;
                xamlType.StaticInitializer = StaticInitializer_78_WindowSwitcherWindow;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsOpen");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsLocalType();
                break;
            case 79:        // Microsoft.UI.Xaml.Controls.TreeViewNode
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType.Activator = Activate_79_TreeViewNode;
                xamlType.StaticInitializer = StaticInitializer_79_TreeViewNode;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Children");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Content");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Depth");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("HasChildren");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("HasUnrealizedChildren");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("IsExpanded");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).AddMemberName("Parent");
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsBindable();
                break;
            case 80:        // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>
                xamlType = new global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                xamlType.StaticInitializer = StaticInitializer_80_IList;
                xamlType.CollectionAdd = VectorAdd_80_IList;
                (xamlType as global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType).SetIsReturnTypeStub();
                break;
            }
            return xamlType;
        }
        #pragma warning restore 0169

        private global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<global::System.Type, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new global::System.Collections.Generic.Dictionary<global::System.Type, Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers = new global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlMember>();

        private global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    var otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p;
                    p = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(p);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType otherXamlType = null;
            foreach (var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    else
                    {
                        otherXamlType = xamlType;
                    }
                }
            }
            return otherXamlType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType otherXamlType = null;
            foreach(var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    else
                    {
                        otherXamlType = xamlType;
                    }
                }
            }
            return otherXamlType;
        }

        #pragma warning disable 0169 // Disable unused method warning for potentially unused accesssors and getter/setter methods.
        private object get_0_XamlControlsResources_UseCompactResources(object instance) { return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources; }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value; }
        private object get_1_ProgressBar_IsIndeterminate(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate; }
        private void set_1_ProgressBar_IsIndeterminate(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (bool)Value; }
        private object get_2_ProgressBar_ShowError(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError; }
        private void set_2_ProgressBar_ShowError(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (bool)Value; }
        private object get_3_ProgressBar_ShowPaused(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused; }
        private void set_3_ProgressBar_ShowPaused(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (bool)Value; }
        private object get_4_ProgressBar_TemplateSettings(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings; }
        private object get_5_RadialGradientBrush_GradientStops(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientStops; }
        private object get_6_RadialGradientBrush_Center(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center; }
        private void set_6_RadialGradientBrush_Center(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center = (global::Windows.Foundation.Point)Value; }
        private object get_7_RadialGradientBrush_RadiusX(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX; }
        private void set_7_RadialGradientBrush_RadiusX(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX = (double)Value; }
        private object get_8_RadialGradientBrush_RadiusY(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY; }
        private void set_8_RadialGradientBrush_RadiusY(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY = (double)Value; }
        private object get_9_RadialGradientBrush_GradientOrigin(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin; }
        private void set_9_RadialGradientBrush_GradientOrigin(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin = (global::Windows.Foundation.Point)Value; }
        private object get_10_RadialGradientBrush_InterpolationSpace(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace; }
        private void set_10_RadialGradientBrush_InterpolationSpace(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace = (global::Microsoft.UI.Composition.CompositionColorSpace)Value; }
        private object get_11_RadialGradientBrush_MappingMode(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode; }
        private void set_11_RadialGradientBrush_MappingMode(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode = (global::Microsoft.UI.Xaml.Media.BrushMappingMode)Value; }
        private object get_12_RadialGradientBrush_SpreadMethod(object instance) { return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod; }
        private void set_12_RadialGradientBrush_SpreadMethod(object instance, object Value) { ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod = (global::Microsoft.UI.Xaml.Media.GradientSpreadMethod)Value; }
        private object get_13_ProgressRing_IsActive(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive; }
        private void set_13_ProgressRing_IsActive(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)Value; }
        private object get_14_ProgressRing_IsIndeterminate(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate; }
        private void set_14_ProgressRing_IsIndeterminate(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)Value; }
        private object get_15_ProgressRing_Maximum(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum; }
        private void set_15_ProgressRing_Maximum(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)Value; }
        private object get_16_ProgressRing_Minimum(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum; }
        private void set_16_ProgressRing_Minimum(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)Value; }
        private object get_17_ProgressRing_TemplateSettings(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings; }
        private object get_18_ProgressRing_Value(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value; }
        private void set_18_ProgressRing_Value(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)Value; }
        private object get_19_MainWindow_AppFrame(object instance) { return ((global::mimeNo.MainWindow)instance).AppFrame; }
        private object get_20_MainWindow_ToastContainer(object instance) { return ((global::mimeNo.MainWindow)instance).ToastContainer; }
        private object get_21_KeyboardLangSwitcher_AutoHideWhenSingle(object instance) { return ((global::mimeNo.UI.Controls.KeyboardLangSwitcher)instance).AutoHideWhenSingle; }
        private void set_21_KeyboardLangSwitcher_AutoHideWhenSingle(object instance, object Value) { ((global::mimeNo.UI.Controls.KeyboardLangSwitcher)instance).AutoHideWhenSingle = (bool)Value; }
        private object get_22_Thickness_Left(object instance) {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Left;
        }
        private void set_22_Thickness_Left(object instance, object Value) {
            global::Microsoft.UI.Xaml.Thickness that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (double)Value;
        }
        private object get_23_Thickness_Top(object instance) {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Top;
        }
        private void set_23_Thickness_Top(object instance, object Value) {
            global::Microsoft.UI.Xaml.Thickness that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (double)Value;
        }
        private object get_24_Thickness_Right(object instance) {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Right;
        }
        private void set_24_Thickness_Right(object instance, object Value) {
            global::Microsoft.UI.Xaml.Thickness that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (double)Value;
        }
        private object get_25_Thickness_Bottom(object instance) {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Bottom;
        }
        private void set_25_Thickness_Bottom(object instance, object Value) {
            global::Microsoft.UI.Xaml.Thickness that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (double)Value;
        }
        private object get_26_CustomerSetPinDialog_PinSet(object instance) { return ((global::mimeNo.UI.Dialogs.CustomerSetPinDialog)instance).PinSet; }
        private object get_27_OperatorPinDialog_VerifiedOperator(object instance) { return ((global::mimeNo.UI.Dialogs.OperatorPinDialog)instance).VerifiedOperator; }
        private object get_28_HudWindow_IsShown(object instance) { return ((global::mimeNo.UI.HudWindow)instance).IsShown; }
        private object get_29_MaintenanceBadgeWindow_IsShown(object instance) { return ((global::mimeNo.UI.MaintenanceBadgeWindow)instance).IsShown; }
        private object get_30_ItemsRepeater_ItemTemplate(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate; }
        private void set_30_ItemsRepeater_ItemTemplate(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate = (object)Value; }
        private object get_31_ItemsRepeater_Layout(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout; }
        private void set_31_ItemsRepeater_Layout(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout = (global::Microsoft.UI.Xaml.Controls.Layout)Value; }
        private object get_32_ItemsRepeater_Background(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background; }
        private void set_32_ItemsRepeater_Background(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background = (global::Microsoft.UI.Xaml.Media.Brush)Value; }
        private object get_33_ItemsRepeater_HorizontalCacheLength(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength; }
        private void set_33_ItemsRepeater_HorizontalCacheLength(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength = (double)Value; }
        private object get_34_ItemsRepeater_ItemTransitionProvider(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider; }
        private void set_34_ItemsRepeater_ItemTransitionProvider(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider = (global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider)Value; }
        private object get_35_ItemsRepeater_ItemsSource(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource; }
        private void set_35_ItemsRepeater_ItemsSource(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource = (object)Value; }
        private object get_36_ItemsRepeater_ItemsSourceView(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSourceView; }
        private object get_37_ItemsRepeater_VerticalCacheLength(object instance) { return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength; }
        private void set_37_ItemsRepeater_VerticalCacheLength(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength = (double)Value; }
        private object get_38_UniformGridLayout_Orientation(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation; }
        private void set_38_UniformGridLayout_Orientation(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value; }
        private object get_39_UniformGridLayout_MinItemWidth(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth; }
        private void set_39_UniformGridLayout_MinItemWidth(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth = (double)Value; }
        private object get_40_UniformGridLayout_MinItemHeight(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight; }
        private void set_40_UniformGridLayout_MinItemHeight(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight = (double)Value; }
        private object get_41_UniformGridLayout_MinColumnSpacing(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing; }
        private void set_41_UniformGridLayout_MinColumnSpacing(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing = (double)Value; }
        private object get_42_UniformGridLayout_MinRowSpacing(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing; }
        private void set_42_UniformGridLayout_MinRowSpacing(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing = (double)Value; }
        private object get_43_UniformGridLayout_ItemsJustification(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification; }
        private void set_43_UniformGridLayout_ItemsJustification(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification)Value; }
        private object get_44_UniformGridLayout_ItemsStretch(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch; }
        private void set_44_UniformGridLayout_ItemsStretch(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch)Value; }
        private object get_45_UniformGridLayout_MaximumRowsOrColumns(object instance) { return ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns; }
        private void set_45_UniformGridLayout_MaximumRowsOrColumns(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns = (int)Value; }
        private object get_46_Layout_IndexBasedLayoutOrientation(object instance) { return ((global::Microsoft.UI.Xaml.Controls.Layout)instance).IndexBasedLayoutOrientation; }
        private object get_47_CornerRadius_TopLeft(object instance) {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopLeft;
        }
        private void set_47_CornerRadius_TopLeft(object instance, object Value) {
            global::Microsoft.UI.Xaml.CornerRadius that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (double)Value;
        }
        private object get_48_CornerRadius_TopRight(object instance) {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopRight;
        }
        private void set_48_CornerRadius_TopRight(object instance, object Value) {
            global::Microsoft.UI.Xaml.CornerRadius that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (double)Value;
        }
        private object get_49_CornerRadius_BottomRight(object instance) {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomRight;
        }
        private void set_49_CornerRadius_BottomRight(object instance, object Value) {
            global::Microsoft.UI.Xaml.CornerRadius that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (double)Value;
        }
        private object get_50_CornerRadius_BottomLeft(object instance) {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomLeft;
        }
        private void set_50_CornerRadius_BottomLeft(object instance, object Value) {
            global::Microsoft.UI.Xaml.CornerRadius that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (double)Value;
        }
        private object get_51_LoginPage_ViewModel(object instance) { return ((global::mimeNo.UI.Pages.LoginPage)instance).ViewModel; }
        private object get_52_Color_A(object instance) {
            var that = (global::Windows.UI.Color)instance;
            return that.A;
        }
        private void set_52_Color_A(object instance, object Value) {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.A = (byte)Value;
        }
        private object get_53_Color_R(object instance) {
            var that = (global::Windows.UI.Color)instance;
            return that.R;
        }
        private void set_53_Color_R(object instance, object Value) {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.R = (byte)Value;
        }
        private object get_54_Color_G(object instance) {
            var that = (global::Windows.UI.Color)instance;
            return that.G;
        }
        private void set_54_Color_G(object instance, object Value) {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.G = (byte)Value;
        }
        private object get_55_Color_B(object instance) {
            var that = (global::Windows.UI.Color)instance;
            return that.B;
        }
        private void set_55_Color_B(object instance, object Value) {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.B = (byte)Value;
        }
        private object get_56_WindowSwitcherWindow_IsOpen(object instance) { return ((global::mimeNo.UI.WindowSwitcherWindow)instance).IsOpen; }
        private object get_57_TreeViewNode_Children(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Children; }
        private object get_58_TreeViewNode_Content(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content; }
        private void set_58_TreeViewNode_Content(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content = (object)Value; }
        private object get_59_TreeViewNode_Depth(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Depth; }
        private object get_60_TreeViewNode_HasChildren(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasChildren; }
        private object get_61_TreeViewNode_HasUnrealizedChildren(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren; }
        private void set_61_TreeViewNode_HasUnrealizedChildren(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren = (bool)Value; }
        private object get_62_TreeViewNode_IsExpanded(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded; }
        private void set_62_TreeViewNode_IsExpanded(object instance, object Value) { ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded = (bool)Value; }
        private object get_63_TreeViewNode_Parent(object instance) { return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Parent; }
        #pragma warning restore 0169

        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::mimeNo.mimeNo_XamlTypeInfo.XamlMember xamlMember = null;
            switch (longMemberName)
            {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_1_ProgressBar_IsIndeterminate;
                    xamlMember.Setter = set_1_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ShowError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_2_ProgressBar_ShowError;
                    xamlMember.Setter = set_2_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ShowPaused", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_3_ProgressBar_ShowPaused;
                    xamlMember.Setter = set_3_ProgressBar_ShowPaused;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    xamlMember.Getter = get_4_ProgressBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "GradientStops", "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>");
                    xamlMember.Getter = get_5_RadialGradientBrush_GradientStops;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.Center":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Center", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_RadialGradientBrush_Center;
                    xamlMember.Setter = set_6_RadialGradientBrush_Center;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusX":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "RadiusX", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_RadialGradientBrush_RadiusX;
                    xamlMember.Setter = set_7_RadialGradientBrush_RadiusX;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusY":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "RadiusY", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_RadialGradientBrush_RadiusY;
                    xamlMember.Setter = set_8_RadialGradientBrush_RadiusY;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientOrigin":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "GradientOrigin", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_RadialGradientBrush_GradientOrigin;
                    xamlMember.Setter = set_9_RadialGradientBrush_GradientOrigin;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.InterpolationSpace":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "InterpolationSpace", "Microsoft.UI.Composition.CompositionColorSpace");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_10_RadialGradientBrush_InterpolationSpace;
                    xamlMember.Setter = set_10_RadialGradientBrush_InterpolationSpace;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.MappingMode":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MappingMode", "Microsoft.UI.Xaml.Media.BrushMappingMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_11_RadialGradientBrush_MappingMode;
                    xamlMember.Setter = set_11_RadialGradientBrush_MappingMode;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.SpreadMethod":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "SpreadMethod", "Microsoft.UI.Xaml.Media.GradientSpreadMethod");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_12_RadialGradientBrush_SpreadMethod;
                    xamlMember.Setter = set_12_RadialGradientBrush_SpreadMethod;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_13_ProgressRing_IsActive;
                    xamlMember.Setter = set_13_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_ProgressRing_IsIndeterminate;
                    xamlMember.Setter = set_14_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_ProgressRing_Maximum;
                    xamlMember.Setter = set_15_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_ProgressRing_Minimum;
                    xamlMember.Setter = set_16_ProgressRing_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    xamlMember.Getter = get_17_ProgressRing_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_18_ProgressRing_Value;
                    xamlMember.Setter = set_18_ProgressRing_Value;
                    break;
                case "mimeNo.MainWindow.AppFrame":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.MainWindow");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "AppFrame", "Microsoft.UI.Xaml.Controls.Frame");
                    xamlMember.Getter = get_19_MainWindow_AppFrame;
                    xamlMember.SetIsReadOnly();
                    break;
                case "mimeNo.MainWindow.ToastContainer":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.MainWindow");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ToastContainer", "Microsoft.UI.Xaml.Controls.StackPanel");
                    xamlMember.Getter = get_20_MainWindow_ToastContainer;
                    xamlMember.SetIsReadOnly();
                    break;
                case "mimeNo.UI.Controls.KeyboardLangSwitcher.AutoHideWhenSingle":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.Controls.KeyboardLangSwitcher");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "AutoHideWhenSingle", "Boolean");
                    xamlMember.Getter = get_21_KeyboardLangSwitcher_AutoHideWhenSingle;
                    xamlMember.Setter = set_21_KeyboardLangSwitcher_AutoHideWhenSingle;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Left":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Left", "Double");
                    xamlMember.Getter = get_22_Thickness_Left;
                    xamlMember.Setter = set_22_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Top", "Double");
                    xamlMember.Getter = get_23_Thickness_Top;
                    xamlMember.Setter = set_23_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Right", "Double");
                    xamlMember.Getter = get_24_Thickness_Right;
                    xamlMember.Setter = set_24_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Bottom", "Double");
                    xamlMember.Getter = get_25_Thickness_Bottom;
                    xamlMember.Setter = set_25_Thickness_Bottom;
                    break;
                case "mimeNo.UI.Dialogs.CustomerSetPinDialog.PinSet":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.Dialogs.CustomerSetPinDialog");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "PinSet", "Boolean");
                    xamlMember.Getter = get_26_CustomerSetPinDialog_PinSet;
                    xamlMember.SetIsReadOnly();
                    break;
                case "mimeNo.UI.Dialogs.OperatorPinDialog.VerifiedOperator":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.Dialogs.OperatorPinDialog");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "VerifiedOperator", "mimeNo.Core.Models.VerifyPinResponse");
                    xamlMember.Getter = get_27_OperatorPinDialog_VerifiedOperator;
                    xamlMember.SetIsReadOnly();
                    break;
                case "mimeNo.UI.HudWindow.IsShown":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.HudWindow");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsShown", "Boolean");
                    xamlMember.Getter = get_28_HudWindow_IsShown;
                    xamlMember.SetIsReadOnly();
                    break;
                case "mimeNo.UI.MaintenanceBadgeWindow.IsShown":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.MaintenanceBadgeWindow");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsShown", "Boolean");
                    xamlMember.Getter = get_29_MaintenanceBadgeWindow_IsShown;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_30_ItemsRepeater_ItemTemplate;
                    xamlMember.Setter = set_30_ItemsRepeater_ItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Layout", "Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_31_ItemsRepeater_Layout;
                    xamlMember.Setter = set_31_ItemsRepeater_Layout;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Background":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_32_ItemsRepeater_Background;
                    xamlMember.Setter = set_32_ItemsRepeater_Background;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "HorizontalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_33_ItemsRepeater_HorizontalCacheLength;
                    xamlMember.Setter = set_33_ItemsRepeater_HorizontalCacheLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemTransitionProvider", "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_34_ItemsRepeater_ItemTransitionProvider;
                    xamlMember.Setter = set_34_ItemsRepeater_ItemTransitionProvider;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_35_ItemsRepeater_ItemsSource;
                    xamlMember.Setter = set_35_ItemsRepeater_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemsSourceView", "Microsoft.UI.Xaml.Controls.ItemsSourceView");
                    xamlMember.Getter = get_36_ItemsRepeater_ItemsSourceView;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "VerticalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_37_ItemsRepeater_VerticalCacheLength;
                    xamlMember.Setter = set_37_ItemsRepeater_VerticalCacheLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.Orientation":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_38_UniformGridLayout_Orientation;
                    xamlMember.Setter = set_38_UniformGridLayout_Orientation;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemWidth":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MinItemWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_39_UniformGridLayout_MinItemWidth;
                    xamlMember.Setter = set_39_UniformGridLayout_MinItemWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemHeight":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MinItemHeight", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_40_UniformGridLayout_MinItemHeight;
                    xamlMember.Setter = set_40_UniformGridLayout_MinItemHeight;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinColumnSpacing":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MinColumnSpacing", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_41_UniformGridLayout_MinColumnSpacing;
                    xamlMember.Setter = set_41_UniformGridLayout_MinColumnSpacing;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinRowSpacing":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MinRowSpacing", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_42_UniformGridLayout_MinRowSpacing;
                    xamlMember.Setter = set_42_UniformGridLayout_MinRowSpacing;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsJustification":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemsJustification", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_43_UniformGridLayout_ItemsJustification;
                    xamlMember.Setter = set_43_UniformGridLayout_ItemsJustification;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsStretch":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ItemsStretch", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_44_UniformGridLayout_ItemsStretch;
                    xamlMember.Setter = set_44_UniformGridLayout_ItemsStretch;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MaximumRowsOrColumns":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "MaximumRowsOrColumns", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_45_UniformGridLayout_MaximumRowsOrColumns;
                    xamlMember.Setter = set_45_UniformGridLayout_MaximumRowsOrColumns;
                    break;
                case "Microsoft.UI.Xaml.Controls.Layout.IndexBasedLayoutOrientation":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IndexBasedLayoutOrientation", "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation");
                    xamlMember.Getter = get_46_Layout_IndexBasedLayoutOrientation;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                    xamlMember.Getter = get_47_CornerRadius_TopLeft;
                    xamlMember.Setter = set_47_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                    xamlMember.Getter = get_48_CornerRadius_TopRight;
                    xamlMember.Setter = set_48_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                    xamlMember.Getter = get_49_CornerRadius_BottomRight;
                    xamlMember.Setter = set_49_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                    xamlMember.Getter = get_50_CornerRadius_BottomLeft;
                    xamlMember.Setter = set_50_CornerRadius_BottomLeft;
                    break;
                case "mimeNo.UI.Pages.LoginPage.ViewModel":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.Pages.LoginPage");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "ViewModel", "mimeNo.UI.ViewModels.LoginViewModel");
                    xamlMember.Getter = get_51_LoginPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Windows.UI.Color.A":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "A", "Byte");
                    xamlMember.Getter = get_52_Color_A;
                    xamlMember.Setter = set_52_Color_A;
                    break;
                case "Windows.UI.Color.R":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "R", "Byte");
                    xamlMember.Getter = get_53_Color_R;
                    xamlMember.Setter = set_53_Color_R;
                    break;
                case "Windows.UI.Color.G":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "G", "Byte");
                    xamlMember.Getter = get_54_Color_G;
                    xamlMember.Setter = set_54_Color_G;
                    break;
                case "Windows.UI.Color.B":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "B", "Byte");
                    xamlMember.Getter = get_55_Color_B;
                    xamlMember.Setter = set_55_Color_B;
                    break;
                case "mimeNo.UI.WindowSwitcherWindow.IsOpen":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("mimeNo.UI.WindowSwitcherWindow");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    xamlMember.Getter = get_56_WindowSwitcherWindow_IsOpen;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_57_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_58_TreeViewNode_Content;
                    xamlMember.Setter = set_58_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_59_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_60_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_61_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_61_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_62_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_62_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    _ = (global::mimeNo.mimeNo_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::mimeNo.mimeNo_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_63_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                    break;
            }
            return xamlMember;
        }
    }
}
