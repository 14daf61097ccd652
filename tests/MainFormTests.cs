using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NorveNix.Helpers;
using Xunit;

namespace NorveNix.Tests
{
    public class MainFormTests
    {
        private static Control Panel(MainForm form, string name) => Ui.Get<Panel>(form, "mainContentPanel").Controls[name];

        private static void Press(MainForm form, string sidebarButton, int clicks = 1) =>
            Ui.Call(Ui.Get<Dictionary<string, Button>>(form, "sidebarButtons")[sidebarButton], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, clicks, 0, 0, 0));

        [Fact]
        public void OpensOnTheDashboardAndTheSidebarShowsEachPanelAndExpands()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Assert.True(Panel(form, "DashboardContentPanel").Visible);
                var buttons = Ui.Get<Dictionary<string, Button>>(form, "sidebarButtons");
                var panels = new Dictionary<string, string> { { "optimizer", "OptimizerContentPanel" }, { "network", "NetworkContentPanel" }, { "settings", "SettingsContentPanel" }, { "dashboard", "DashboardContentPanel" } };
                foreach (var pair in panels)
                {
                    Press(form, pair.Key);
                    Assert.Equal(new[] { pair.Value }, Ui.Get<Panel>(form, "mainContentPanel").Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Name));
                    Assert.Equal(buttons[pair.Key].Top, Ui.Get<Panel>(form, "activeIndicator").Top);
                }

                var sidebar = Ui.Get<Panel>(form, "sidebar");
                var toggle = sidebar.Controls.OfType<Button>().Single(b => b.Text == "☰");
                toggle.PerformClick();
                Assert.Equal((200, "Optimizer"), (sidebar.Width, buttons["optimizer"].Text));
                toggle.PerformClick();
                Assert.Equal((60, "⚡"), (sidebar.Width, buttons["optimizer"].Text));
            });
        }

        [Fact]
        public void ServerListsFillFromTheApiAndAPickOnEitherSideFollowsOnTheOther()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                var dashboardList = (ModernDropDown)Ui.Get<Panel>(form, "activeServiceCard").Controls["serverDropDown"];
                var countries = Ui.Get<ModernDropDown>(form, "countryDropDown");
                var cities = Ui.Get<ModernDropDown>(form, "serverDropDown");
                Assert.Equal(new[] { "Germany - Frankfurt", "France - Paris", "France - Marseille", "Netherlands - Amsterdam", "Turkey - Istanbul" }, dashboardList.Items);
                Assert.Equal(("France", "Paris", "France - Paris", "fr-par"), (countries.SelectedItem, cities.SelectedItem, dashboardList.SelectedItem, Ui.Get<string>(form, "selectedServerCode")));
                Assert.Equal(new[] { "Paris", "Marseille" }, cities.Items);

                dashboardList.mainButton.PerformClick();
                Ui.Get<ContextMenuStrip>(dashboardList, "itemsMenu").Items[0].PerformClick();
                Assert.Equal(("Germany", "Frankfurt", "de-fra"), (countries.SelectedItem, cities.SelectedItem, Ui.Get<string>(form, "selectedServerCode")));
                Assert.Equal(new[] { "Frankfurt" }, cities.Items);

                dashboardList.mainButton.PerformClick();
                Ui.Get<ContextMenuStrip>(dashboardList, "itemsMenu").Items[2].PerformClick();
                Assert.Equal(("France", "Marseille", "fr-mrs"), (countries.SelectedItem, cities.SelectedItem, Ui.Get<string>(form, "selectedServerCode")));

                countries.SelectedIndex = countries.Items.IndexOf("France");
                cities.SelectedIndex = 1;
                Assert.Equal(("France - Marseille", "fr-mrs"), (dashboardList.SelectedItem, Ui.Get<string>(form, "selectedServerCode")));
            });
        }

        [Fact]
        public void WorldMapDrawsTheServersAndAClickShowsDetailsAndAPing()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Press(form, "network");
                var map = Ui.Get<PictureBox>(form, "worldMapPictureBox");
                var bitmap = new Bitmap(map.Width, map.Height);
                map.DrawToBitmap(bitmap, new Rectangle(Point.Empty, map.Size));
                Point Mapped(int x, int y) => (Point)Ui.Call(form, "GetMappedCoordinates", new Point(x, y));
                Point iran = Mapped(625, 305), istanbul = Mapped(555, 287);
                Assert.Equal(Color.FromArgb(231, 76, 60).ToArgb(), bitmap.GetPixel(iran.X, iran.Y).ToArgb());
                Assert.Equal(Color.FromArgb(155, 89, 182).ToArgb(), bitmap.GetPixel(istanbul.X, istanbul.Y).ToArgb());
                int arcPixels = Enumerable.Range(0, bitmap.Width).Sum(x => Enumerable.Range(0, bitmap.Height).Count(y => bitmap.GetPixel(x, y).ToArgb() == Color.FromArgb(231, 76, 60).ToArgb()));
                Assert.True(arcPixels > 300, $"only {arcPixels} pixels of the arc and the Iran dot");

                int ClickAndPing(Point point)
                {
                    Ui.Call(map, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
                    return int.Parse(Regex.Match(Ui.Get<Label>(form, "selectedServerPingLabel").Text, @"^Ping: (\d+) ms$").Groups[1].Value);
                }
                int istanbulPing = ClickAndPing(istanbul);
                var labels = new[] { "Name", "Country", "City", "Udp", "Tcp" }.Select(l => Ui.Get<Label>(form, $"selectedServer{l}Label").Text);
                Assert.Equal(new[] { "Server: TR-01", "Country: Turkey", "City: Istanbul", "UDP: 2", "TCP: 1" }, labels);
                Assert.True(Ui.Get<Timer>(form, "pingSimulationTimer").Enabled);
                Assert.True(ClickAndPing(Mapped(470, 260)) > istanbulPing + 50);
            });
        }

        [Fact]
        public void EachProtocolOffersItsModesAndTheChoiceIsSaved()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Press(form, "network");
                var protocols = Ui.Get<ModernDropDown>(form, "protocolDropDown");
                var modes = Ui.Get<ModernDropDown>(form, "connectionModeDropDown");
                Assert.Equal(("Direct", false, "Not Applicable"), (protocols.SelectedItem, modes.Enabled, modes.mainButton.Text));

                protocols.SelectedIndex = protocols.Items.IndexOf("Super P");
                Assert.Equal(new[] { "Ghost Mode", "Virtual Adapter" }, modes.Items);
                protocols.SelectedIndex = protocols.Items.IndexOf("DNS");
                Assert.Equal(new[] { "Cloudflare", "Google", "Shecan" }, modes.Items);
                Assert.False(Ui.Get<ModernDropDown>(form, "countryDropDown").Visible);
                Assert.Equal("Set DNS", Ui.Get<Button>(form, "networkConnectButton").Text);
                modes.SelectedIndex = 1;

                protocols.SelectedIndex = protocols.Items.IndexOf("Secure");
                await Ui.Until(() => Ui.Dialogs.Count(d => d.Contains("Under Development")) == 1);
                Assert.Equal(new[] { "Reality", "TLS", "Reality+TLS" }, modes.Items);
                NorveNix.Properties.Settings.Default.Reload();
                Assert.Equal(("Secure", "Reality"), (NorveNix.Properties.Settings.Default.LastSelectedProtocol, NorveNix.Properties.Settings.Default.LastSelectedConnectionMode));
                Assert.Equal("Secure", Ui.Get<ModernDropDown>(new MainForm(), "protocolDropDown").SelectedItem);
            });
        }

        [Fact]
        public void VpnConnectsThroughWireGuardAndDisconnects()
        {
            Ui.Run(async () =>
            {
                await Ui.LogInAsync("sara@example.com");
                var form = await Ui.OpenMainForm();
                Press(form, "network");
                var protocols = Ui.Get<ModernDropDown>(form, "protocolDropDown");
                protocols.SelectedIndex = protocols.Items.IndexOf("Super P");
                var connect = Ui.Get<Button>(form, "networkConnectButton");
                connect.PerformClick();
                await Ui.Until(() => connect.Text == "Disconnect");
                Assert.Contains("config?server=fr-par&mode=ghost mode", File.ReadAllText(SharedPaths.LogFilePath));
                Assert.Contains("Endpoint = fr-par.vpn.example:51820", File.ReadAllText(SharedPaths.WireGuardConfigPath));
                Assert.Contains("\"NorveNix\"", Ui.StandInState("tunnels.json"));
                Assert.False(protocols.Enabled || Ui.Get<ModernDropDown>(form, "countryDropDown").Enabled);

                connect.PerformClick();
                await Ui.Until(() => connect.Text == "Connect");
                Assert.DoesNotContain("NorveNix", Ui.StandInState("tunnels.json"));
                Assert.True(protocols.Enabled);
            });
        }

        [Fact]
        public void ConnectFailuresShowAnErrorAndStayDisconnected()
        {
            Ui.Run(async () =>
            {
                await Ui.LogInAsync("reza@example.com");
                var form = await Ui.OpenMainForm();
                Press(form, "network");
                var connect = Ui.Get<Button>(form, "networkConnectButton");
                connect.PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("No active subscription was found for this account.")) && connect.Enabled);

                await Ui.LogInAsync("sara@example.com");
                string tunnels = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE_DIR"), "tunnels.json");
                Directory.CreateDirectory(Path.GetDirectoryName(tunnels));
                File.WriteAllText(tunnels, "{\"NorveNix\": \"left over\"}");
                connect.PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("WireGuard could not install the tunnel.")) && connect.Enabled);
                File.Delete(tunnels);
                Assert.Equal(("Connect", false), (connect.Text, Ui.Get<bool>(form, "isNetworkConnected")));
            });
        }

        [Fact]
        public void DnsIsSetOnTheAdaptersThenWiped()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Press(form, "network");
                var protocols = Ui.Get<ModernDropDown>(form, "protocolDropDown");
                protocols.SelectedIndex = protocols.Items.IndexOf("DNS");
                Ui.Get<ModernDropDown>(form, "connectionModeDropDown").SelectedIndex = 1;
                var button = Ui.Get<Button>(form, "networkConnectButton");
                button.PerformClick();
                await Ui.Until(() => button.Text == "Wipe DNS");
                string set = Ui.StandInState("dns.json");
                Assert.Contains("[\"8.8.8.8\", \"8.8.4.4\"]", set);
                Assert.DoesNotContain("\"lo\"", set);

                button.PerformClick();
                await Ui.Until(() => button.Text == "Set DNS");
                Assert.DoesNotContain("8.8", Ui.StandInState("dns.json"));
            });
        }

        [Fact]
        public void MagicBoostOptimizesAndConnectsThenRevertsAndDisconnects()
        {
            Ui.Run(async () =>
            {
                await Ui.LogInAsync("sara@example.com");
                var form = await Ui.OpenMainForm();
                var boost = Ui.Get<Button>(form, "magicBoostButton");
                boost.PerformClick();
                await Ui.Until(() => boost.Text == "MAGIC BOOST ACTIVE");
                Assert.Contains("(High performance)", Ui.ActivePowerPlan());
                Assert.Contains("NorveNix", Ui.StandInState("tunnels.json"));

                boost.PerformClick();
                await Ui.Until(() => boost.Text == "MAGIC BOOST" && Ui.Get<Button>(form, "optimizerToggleButton").Text == "Apply Optimizations");
                Assert.Contains("(Balanced)", Ui.ActivePowerPlan());
                Assert.DoesNotContain("NorveNix", Ui.StandInState("tunnels.json"));
            });
        }

        [Fact]
        public void OptimizerPanelAppliesAndRevertsThePowerPlan()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Press(form, "optimizer");
                var button = Ui.Get<Button>(form, "optimizerToggleButton");
                button.PerformClick();
                await Ui.Until(() => button.Text == "Revert Optimizations");
                Assert.Contains("(High performance)", Ui.ActivePowerPlan());
                Assert.Contains("High performance", Ui.Get<Label>(form, "optimizerStatusLabel").Text);

                button.PerformClick();
                Assert.Equal("Apply Optimizations", button.Text);
                Assert.Contains("(Balanced)", Ui.ActivePowerPlan());
            });
        }

        [Fact]
        public void SettingsSaveTheChatPlatformAndThePushToTalkKey()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                NorveNix.Properties.Settings.Default.Reload();
                Assert.Equal("Discord", NorveNix.Properties.Settings.Default.SelectedChatPlatform);
                Press(form, "settings");
                Ui.Get<Panel>(form, "sidebar").Controls.OfType<Button>().Single(b => b.Text == "☰").PerformClick();
                var settings = Panel(form, "SettingsContentPanel");
                ((ModernDropDown)settings.Controls["chatPlatformDropDown"]).SelectedIndex = 1;
                Ui.Call(settings.Controls["pttHotkeyTextBox"], "OnKeyDown", new KeyEventArgs(Keys.F8));

                NorveNix.Properties.Settings.Default.Reload();
                Assert.Equal(("Guilded", "F8"), (NorveNix.Properties.Settings.Default.SelectedChatPlatform, NorveNix.Properties.Settings.Default.PttHotkey));
                Assert.Equal("Guilded", Ui.Get<Dictionary<string, Button>>(form, "sidebarButtons")["voicechat"].Text);
            });
        }

        [Fact]
        public void SocialButtonsOpenTheirPanelAndADoubleClickShowsThePicture()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Assert.Contains(Ui.Dialogs, d => d.StartsWith("WebView2 Error | WebView2 could not be initialized."));
                var social = Panel(form, "SocialContentPanel");
                Assert.Contains(social.Controls.Cast<Control>(), c => c.Text == "WebView2 Runtime is not installed.");

                Press(form, "instagram");
                Assert.True(social.Visible);
                Assert.Equal(SocialService.Instagram, Ui.Get<SocialService>(form, "_currentSocialServiceSession"));
                Press(form, "instagram", clicks: 2);
                Assert.False(Ui.Get<bool>(form, "_isSocialViewActive"));
                Assert.True(Ui.Get<PictureBox>(form, "socialStaticPictureBox").Visible);

                Press(form, "whatsapp");
                Assert.Equal((SocialService.WhatsApp, true), (Ui.Get<SocialService>(form, "_currentSocialServiceSession"), Ui.Get<bool>(form, "_isSocialViewActive")));
                // The push-to-talk hook is Windows' own: here user32.dll fails once the voice chat opens.
                var hookError = Assert.Throws<TargetInvocationException>(() => Press(form, "voicechat"));
                Assert.IsAssignableFrom<TypeLoadException>(hookError.InnerException);
                Assert.True(social.Visible);
            });
        }

        [Fact]
        public void FloatingAiButtonOpensHeroAiAndPulses()
        {
            Ui.Run(async () =>
            {
                // Started from another folder, as a shortcut may start it: the icon still loads.
                string installFolder = Environment.CurrentDirectory;
                Environment.CurrentDirectory = Path.GetTempPath();
                MainForm form;
                try { form = await Ui.OpenMainForm(); }
                finally { Environment.CurrentDirectory = installFolder; }
                var aiButton = Ui.Get<PictureBox>(form, "floatingAiButton");
                var pulse = Ui.Get<Timer>(form, "pulseAnimationTimer");
                Ui.Get<Timer>(form, "aiButtonPulseTimer").Interval = 10;
                await Ui.Until(() => pulse.Enabled);
                Ui.Get<Timer>(form, "aiButtonPulseTimer").Stop();
                int widest = 0;
                await Ui.Until(() => (widest = Math.Max(widest, aiButton.Width)) > 0 && !pulse.Enabled);
                Assert.True(widest > 60);
                Assert.Equal(60, aiButton.Width);

                Ui.Call(aiButton, "OnClick", EventArgs.Empty);
                await Ui.Until(() => Panel(form, "geminiPanel").Visible);
                Assert.Equal(RightToLeft.Yes, Ui.Get<Panel>(form, "mainContentPanel").RightToLeft);
            });
        }

        [Fact]
        public void CustomMessageBoxShowsEachKindAndTheAutoClosingOneClosesItself()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.OpenMainForm();
                Ui.Dialogs.Clear();
                form.ShowCustomMessageBox("Info", "first", CustomMessageBoxType.Information);
                form.ShowCustomMessageBox("Careful", "second", CustomMessageBoxType.Warning);
                form.ShowCustomMessageBox("Failed", "third", CustomMessageBoxType.Error);
                Assert.Equal(new[] { "ℹ️ | Info | ✕ | first | OK", "❌ | Failed | ✕ | third | OK" }, new[] { Ui.Dialogs[0], Ui.Dialogs[2] });
                Assert.Contains("⚠️", Ui.Dialogs[1]);

                form.ShowCustomMessageBox("Saved", "closes itself", CustomMessageBoxType.Information, 300);
                Form AutoClosing() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => Ui.AllControls(f).Any(c => c.Text == "closes itself"));
                Assert.False(AutoClosing().Modal);
                await Ui.Until(() => AutoClosing() == null, 5);
            });
        }
    }
}
