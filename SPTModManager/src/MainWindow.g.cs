using Windows.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.System;
using SharpCompress.Archives;
using SharpCompress.Common;
using WinRTRectInt32 = global::Windows.Graphics.RectInt32;

namespace SPTModManager
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The ids in this switch must match the connection ids in the XAML markup. If an element
        /// is reordered or added in the markup, its id shifts, so the case here must follow that
        /// change, or the wrong field or handler gets attached.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            // Each case first assigns the field and then subscribes through that same field. That
            // way the handler is attached to the instance the rest of the class will later read.
            switch(connectionId)
            {
            case 2:
                // Root, the rows and columns, the pages, and most TextBlocks and Images get no
                // handlers. They are stored only so the rest of the class can read or change them
                // after load.
                this.Root = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 3:
                this.ServerTabsRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 4:
                this.ServerTabs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 5:
                this.DashboardPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 6:
                this.DbPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 7:
                this.DbRuleTabs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabView>(target);
                // TabView exposes SelectionChanged directly, so it needs no cast to a base type,
                // unlike the ComboBox below.
                this.DbRuleTabs.SelectionChanged += this.DbRuleTabs_SelectionChanged;
                break;
            case 8:
                this.DbRuleList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 9:
                this.DbAddSelectedButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DbAddSelectedButton).Click += this.DbAddSelected_Click;
                break;
            case 10:
                this.DbRemoveSelectedButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DbRemoveSelectedButton).Click += this.DbRemoveSelected_Click;
                break;
            case 11:
                this.DbBrowserTitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 12:
                this.DbTree = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TreeView>(target);
                // The tree gets two handlers. Expanding fires when a node opens, and ItemInvoked
                // fires when an item is activated. Both are bound to this one TreeView instance,
                // so replacing DbTree after load leaves them on the old control.
                this.DbTree.Expanding += this.DbTree_Expanding;
                this.DbTree.ItemInvoked += this.DbTree_ItemInvoked;
                break;
            case 14:
                this.ToolColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 15:
                this.MiddleColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 16:
                this.RightColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 17:
                this.ToolWorkspaceCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 18:
                this.ServerSettingsHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 19:
                // The two environment cards are wired as matching sets: RaidSeason takes ids 20 to
                // 41 and Main takes ids 19 and 42 to 63. Only the Main set stores an icon image,
                // MainEnvironmentIconImage, so code shared by both cards cannot count on a
                // RaidSeason icon field.
                this.MainEnvironmentCardContainer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 20:
                this.RaidSeasonEnvironmentCardContainer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 21:
                this.RaidSeasonEnvironmentCardSurface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 22:
                this.RaidSeasonEnvironmentSnakeCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                break;
            case 23:
                // Each environment card button has its own click handler,
                // RaidSeasonEnvironmentButton_Click here and MainEnvironmentButton_Click for the
                // Main card.
                this.RaidSeasonEnvironmentButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RaidSeasonEnvironmentButton).Click += this.RaidSeasonEnvironmentButton_Click;
                break;
            case 24:
                this.RaidSeasonEnvironmentSnakeSegment = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Polyline>(target);
                break;
            case 25:
                this.RaidSeasonEnvironmentHero = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 26:
                this.RaidSeasonEnvironmentActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 27:
                this.RaidSeasonEnvironmentDetailsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 28:
                this.RaidSeasonEnvironmentPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 29:
                this.RaidSeasonEnvironmentStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 30:
                this.RaidSeasonEnvironmentHeadlessStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 31:
                this.RaidSeasonEnvironmentDescriptionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 32:
                this.RaidSeasonEnvironmentHeroBackgroundImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 33:
                this.RaidSeasonEnvironmentPortraitImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 34:
                this.RaidSeasonEnvironmentHeroForegroundImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 35:
                this.RaidSeasonEnvironmentLogoImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 36:
                this.RaidSeasonEnvironmentProfileOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 37:
                this.RaidSeasonEnvironmentFallbackArtwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 38:
                this.RaidSeasonEnvironmentMonogramText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 39:
                this.RaidSeasonEnvironmentProfileNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 40:
                this.RaidSeasonEnvironmentProfileMetaText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 41:
                this.RaidSeasonEnvironmentProfileMoneyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 42:
                this.MainEnvironmentCardSurface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 43:
                this.MainEnvironmentSnakeCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                break;
            case 44:
                this.MainEnvironmentButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainEnvironmentButton).Click += this.MainEnvironmentButton_Click;
                break;
            case 45:
                this.MainEnvironmentSnakeSegment = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Polyline>(target);
                break;
            case 46:
                this.MainEnvironmentHero = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 47:
                this.MainEnvironmentActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 48:
                this.MainEnvironmentDetailsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 49:
                this.MainEnvironmentPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 50:
                this.MainEnvironmentStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 51:
                this.MainEnvironmentHeadlessStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 52:
                this.MainEnvironmentDescriptionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 53:
                this.MainEnvironmentHeroBackgroundImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 54:
                this.MainEnvironmentPortraitImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 55:
                this.MainEnvironmentHeroForegroundImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 56:
                this.MainEnvironmentLogoImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 57:
                this.MainEnvironmentProfileOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 58:
                this.MainEnvironmentFallbackArtwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 59:
                this.MainEnvironmentIconImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 60:
                this.MainEnvironmentMonogramText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 61:
                this.MainEnvironmentProfileNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 62:
                this.MainEnvironmentProfileMetaText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 63:
                this.MainEnvironmentProfileMoneyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 64:
                this.WorkspaceContentHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 65:
                this.ModsWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 66:
                this.SptWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 67:
                this.SettingsCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 68:
                this.SettingsScrollViewer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 69:
                this.ClientPostUpdatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 70:
                this.ServerPostUpdatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 71:
                this.FikaHeadlessCandidatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 72:
                this.FikaServerIdentificationPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 73:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.WhatsNew_Click;
                break;
            case 74:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.ResetFikaIdentification_Click;
                break;
            case 75:
                this.FikaHeadlessCandidateMessageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 76:
                this.VerifyFikaServerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.VerifyFikaServerButton).Click += this.VerifyFikaServer_Click;
                break;
            case 77:
                this.EnvironmentSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 78:
                this.CopySptFikaSettingsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CopySptFikaSettingsButton).Click += this.CopySptFikaSettingsButton_Click;
                break;
            case 79:
                this.CopySptFikaSettingsDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 80:
                this.DisableMainServerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DisableMainServerButton).Click += this.DisableMainServerButton_Click;
                break;
            case 81:
                this.DisableRaidSeasonButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DisableRaidSeasonButton).Click += this.DisableRaidSeasonButton_Click;
                break;
            case 82:
                this.ConfigureMainButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ConfigureMainButton).Click += this.ConfigureMainButton_Click;
                break;
            case 83:
                this.ConfigureRaidSeasonButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ConfigureRaidSeasonButton).Click += this.ConfigureRaidSeasonButton_Click;
                break;
            case 84:
                this.ServerPostUpdateTargetText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 85:
                this.ServerRestorePreviousRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ServerRestorePreviousRadio).Click += this.ServerPostUpdatePolicy_Click;
                break;
            case 86:
                this.ServerAlwaysStartRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ServerAlwaysStartRadio).Click += this.ServerPostUpdatePolicy_Click;
                break;
            case 87:
                this.ServerLeaveStoppedRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ServerLeaveStoppedRadio).Click += this.ServerPostUpdatePolicy_Click;
                break;
            case 88:
                this.PostNoneRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PostNoneRadio).Click += this.PostAction_Click;
                break;
            case 89:
                this.PostLauncherRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PostLauncherRadio).Click += this.PostAction_Click;
                break;
            case 90:
                this.PostGameRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PostGameRadio).Click += this.PostAction_Click;
                break;
            case 91:
                this.UpdateChannelCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.UpdateChannelCombo).SelectionChanged += this.UpdateChannelCombo_SelectionChanged;
                break;
            case 92:
                this.UpdateChannelDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 93:
                this.UpdateBothClientsCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UpdateBothClientsCheck).Click += this.SettingCheck_Click;
                break;
            case 94:
                this.UpdateBothClientsDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 95:
                this.StartWithWindowsCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.StartWithWindowsCheck).Click += this.SettingCheck_Click;
                break;
            case 96:
                this.TrayOnCloseCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TrayOnCloseCheck).Click += this.SettingCheck_Click;
                break;
            case 97:
                this.WatchLocalModsCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WatchLocalModsCheck).Click += this.WatchLocalModsCheck_Click;
                break;
            case 98:
                this.AutoCheckUpdatesCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AutoCheckUpdatesCheck).Click += this.SettingCheck_Click;
                break;
            case 99:
                this.AutoStartModUpdateCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AutoStartModUpdateCheck).Click += this.SettingCheck_Click;
                break;
            case 100:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.ToggleTheme_Click;
                break;
            case 101:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.ProgressColor_Click;
                break;
            case 102:
                this.ServerRuntimePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 103:
                this.RollbackPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 104:
                this.RollbackList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 105:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.ApplyRollback_Click;
                break;
            case 106:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.Rollback_Click;
                break;
            case 107:
                this.ServerRuntimeMessageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 108:
                // StartServerButton, StopServerButton and RestartServerButton are stored as well
                // as hooked, so their enabled state can follow the server process state.
                this.StartServerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.StartServerButton).Click += this.StartServer_Click;
                break;
            case 109:
                this.StopServerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.StopServerButton).Click += this.StopServer_Click;
                break;
            case 110:
                this.RestartServerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RestartServerButton).Click += this.RestartServer_Click;
                break;
            case 111:
                this.ServerSptProcessStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 112:
                this.ServerHeadlessProcessStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 113:
                this.ServerHttpPortText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 114:
                this.ServerHeadlessProfileText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 115:
                this.ServerRuntimeEnvironmentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 116:
                this.AutoSptRecheckCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AutoSptRecheckCheck).Click += this.AutoSptRecheckCheck_Click;
                break;
            case 117:
                this.SptUpdateButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SptUpdateButton).Click += this.SptUpdate_Click;
                break;
            case 118:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.SptCheck_Click;
                break;
            case 119:
                this.SptRollbackButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SptRollbackButton).Click += this.Rollback_Click;
                break;
            case 120:
                this.LocalSptVersionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 121:
                this.LatestSptVersionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 122:
                this.SptStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 123:
                this.SptProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 124:
                this.ActivityLogBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 125:
                this.CurrentFileText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 126:
                this.FileProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 127:
                this.OverallProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 128:
                this.ModStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 129:
                this.OverallCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 130:
                this.SimulationCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SimulationCheck).Click += this.SimulationCheck_Click;
                break;
            case 131:
                this.ModUpdateActionColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 132:
                this.VerifyActionColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 133:
                this.LauncherActionColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 134:
                this.StartModUpdateButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.StartModUpdateButton).Click += this.StartModUpdate_Click;
                break;
            case 135:
                this.VerifyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.VerifyButton).Click += this.Verify_Click;
                break;
            case 136:
                this.SptLauncherButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SptLauncherButton).Click += this.OpenLauncher_Click;
                break;
            case 137:
                this.PauseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PauseButton).Click += this.Pause_Click;
                break;
            case 138:
                this.CancelButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelButton).Click += this.Cancel_Click;
                break;
            case 139:
                this.ModeSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 140:
                this.ModeBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 141:
                this.WorkspaceTargetBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 142:
                this.ModsTabColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 143:
                this.SptTabColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 144:
                this.SettingsTabColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 145:
                // Each workspace tab button is paired with an indicator Border stored right after
                // it: Settings, Spt and Mods. The button and its indicator are separate fields and
                // are changed separately.
                this.SettingsWorkspaceTabButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsWorkspaceTabButton).Click += this.SettingsWorkspaceTabButton_Click;
                break;
            case 146:
                this.SettingsWorkspaceTabIndicator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 147:
                this.SptWorkspaceTabButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SptWorkspaceTabButton).Click += this.SptWorkspaceTabButton_Click;
                break;
            case 148:
                this.SptWorkspaceTabIndicator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 149:
                this.ModsWorkspaceTabButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ModsWorkspaceTabButton).Click += this.ModsWorkspaceTabButton_Click;
                break;
            case 150:
                this.ModsWorkspaceTabIndicator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 151:
                // The dashboard and database tab buttons switch between DashboardPage and DbPage,
                // which are stored as ids 5 and 6.
                this.DashboardTabButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DashboardTabButton).Click += this.DashboardTabButton_Click;
                break;
            case 152:
                this.DbTabButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DbTabButton).Click += this.DbTabButton_Click;
                break;
            case 153:
                this.HelpButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HelpButton).Click += this.Help_Click;
                break;
            case 154:
                this.CheckUpdatesButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CheckUpdatesButton).Click += this.CheckUpdates_Click;
                break;
            case 155:
                this.VersionBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            }
            // This flag is set after every call, whatever the id, including ids the switch
            // ignores. Code that reads it can tell that the markup has connected at least one
            // element, not that every field is filled.
            this._contentLoaded = true;
        }
    }
}
