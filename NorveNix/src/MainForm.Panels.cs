/*
 * Builds the main window's content panels and the sidebar that switches between them, and keeps
 * the social web view, sidebar icons and keyboard hook in step with two shared fields,
 * _currentSocialServiceSession and _isSocialViewActive. Each sidebar button carries a (panel name,
 * label) tuple in its Tag. A left press on an ordinary button goes to ShowPanel, which hides every
 * child of mainContentPanel and reveals the one mapped from the name. A press on a social button
 * goes through HandleSocialServiceClick, which sets the session and then calls
 * UpdateSocialPanelView to load either a live page or a static picture. While the voice chat
 * session is on screen, a low-level keyboard hook turns the push-to-talk key into synthetic key
 * events inside the page. The panel builders add into mainContentPanel, so CreateMainContentPanel
 * has to run before InitializeAllPanelsContent.
 */
using NorveNix;
using System;
using System.Collections.Generic; 
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO; 
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json; 
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorveNix
{
    public partial class MainForm : Form
    {

        #region UI Helpers

        /// <summary>
        /// Creates a collapsed-size 40x40 button at the given top. Its Tag ends up as a (name,
        /// text) tuple, and ToggleSidebar and ShowPanel cast Tag straight to that tuple type, so
        /// every button put in sidebarButtons must be made here.
        /// </summary>
        private Button CreateSidebarButton(string icon, string text, int top, string name)
        {
            var btn = new Button
            {
                Name = name,
                ForeColor = mutedTextColor,
                BackColor = Color.Transparent,
                Size = new Size(40, 40),
                Location = new Point(10, top),
                FlatStyle = FlatStyle.Flat,
                Tag = name,
                ImageAlign = ContentAlignment.MiddleCenter
            };
            btn.FlatAppearance.BorderSize = 0;
            // A null icon leaves the button without text. The social buttons take this path and
            // get their picture later from SetButtonIcon.
            if (icon != null)
            {
                btn.Text = icon;
                btn.Font = new Font("Segoe UI Emoji", 14);
            }
            // This overwrites the plain name assigned in the initializer. Item1 is the panel or
            // service key and Item2 is the label shown when the sidebar is expanded.
            btn.Tag = new Tuple<string, string>(name, text);

            // ShowPanel moves activeIndicator to the Top of the selected button, so an equal Y
            // marks the active button. That button is left out of the hover colour changes and
            // keeps its accent colour.
            btn.MouseEnter += (s, e) => { if (activeIndicator.Location.Y != btn.Top) btn.ForeColor = primaryAccentColor; };
            btn.MouseLeave += (s, e) => { if (activeIndicator.Location.Y != btn.Top) btn.ForeColor = mutedTextColor; };
            // MouseDown is used rather than Click because MouseEventArgs.Clicks lets the handler
            // tell a single press from a double press.
            btn.MouseDown += SidebarButton_MouseDown;
            return btn;
        }

        /// <summary>
        /// Switches between a 60px icon strip and a 200px labelled sidebar. Every button's size,
        /// alignment, font and content are rebuilt from its Tag tuple.
        /// </summary>
        private void ToggleSidebar()
        {
            sidebarExpanded = !sidebarExpanded;
            sidebar.Width = sidebarExpanded ? 200 : 60;

            foreach (var item in sidebarButtons)
            {
                Button btn = item.Value;
                var tag = (Tuple<string, string>)btn.Tag;
                string buttonName = tag.Item1;
                string buttonFullText = tag.Item2;

                if (sidebarExpanded)
                {
                    btn.Size = new Size(180, 40);
                    btn.TextAlign = ContentAlignment.MiddleLeft;
                    btn.Padding = new Padding(15, 0, 0, 0);
                    btn.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                    // Expanded buttons show text only, so the 24x24 bitmap that SetButtonIcon
                    // created is disposed here rather than just dropped.
                    btn.Image?.Dispose();
                    btn.Image = null;

                    // The voice chat button is labelled with the saved platform setting rather
                    // than the tuple text, so a platform change in Settings shows up on the next
                    // toggle.
                    if (buttonName == "voicechat")
                        btn.Text = SelectedChatPlatform;
                    else
                        btn.Text = buttonFullText;
                }
                else
                {
                    btn.Size = new Size(40, 40);
                    btn.TextAlign = ContentAlignment.MiddleCenter;
                    btn.Padding = new Padding(0);
                    btn.TextImageRelation = TextImageRelation.Overlay;
                    btn.Text = "";

                    // Social buttons get images instead of emoji glyphs.
                    // UpdateAllSocialButtonAppearances redraws all three from the session state,
                    // so it runs once for each social button the loop meets.
                    if (buttonName == "voicechat" || buttonName == "instagram" || buttonName == "whatsapp")
                    {
                        UpdateAllSocialButtonAppearances();
                    }
                    else
                    {
                        btn.Font = new Font("Segoe UI Emoji", 14);
                        string icon = "";
                        switch (buttonName)
                        {
                            case "dashboard": icon = "🎮"; break;
                            case "optimizer": icon = "⚡"; break;
                            case "network": icon = "🌐"; break;
                            case "settings": icon = "⚙️"; break;
                        }
                        btn.Text = icon;
                    }
                }
            }

            // Runs once after every button has its new size, so the layout is recalculated against
            // the final sidebar width.
            AdjustLayout();
        }

        private void SidebarButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            Button button = sender as Button;
            // Buttons whose Tag is not the (name, text) tuple are ignored instead of throwing.
            if (button == null || !(button.Tag is Tuple<string, string> tag))
                return;

            string panelName = tag.Item1;

            // The three social keys map to SocialService values. Every other key stays
            // SocialService.None and is treated as an ordinary panel.
            bool isSocialButton = panelName == "voicechat" || panelName == "instagram" || panelName == "whatsapp";
            SocialService serviceForButton = SocialService.None;
            if (isSocialButton)
            {
                switch (panelName)
                {
                    case "voicechat": serviceForButton = SocialService.VoiceChat; break;
                    case "instagram": serviceForButton = SocialService.Instagram; break;
                    case "whatsapp": serviceForButton = SocialService.WhatsApp; break;
                }
            }

            if (e.Clicks == 1)
            {
                if (isSocialButton)
                {
                    HandleSocialServiceClick(serviceForButton);
                }
                else
                {
                    // Leaving the social area for an ordinary panel clears the session first.
                    // ShowPanel releases the keyboard hook only when the session is None, so this
                    // order is what removes the hook.
                    if (_currentSocialServiceSession != SocialService.None)
                    {
                        _currentSocialServiceSession = SocialService.None;
                        UpdateAllSocialButtonAppearances();
                    }
                    ShowPanel(panelName);
                }
            }
            else if (e.Clicks == 2)
            {
                // A double press first delivers Clicks == 1, which leaves an already active
                // session unchanged. The second press then turns the current service to its
                // inactive, static-picture view and keeps the social panel open. A double press on
                // a service that is not the current session does nothing here.
                if (isSocialButton)
                {
                    if (serviceForButton != SocialService.None && _currentSocialServiceSession == serviceForButton)
                    {
                        _isSocialViewActive = false;
                        UpdateSocialPanelView();
                        UpdateAllSocialButtonAppearances();
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the service changes or its view is inactive. For example, pressing
        /// Instagram while Instagram is active changes nothing, while pressing it after a double
        /// press has deactivated it, or pressing WhatsApp instead, loads the live page again.
        /// </summary>
        private void HandleSocialServiceClick(SocialService service)
        {
            if (_currentSocialServiceSession != service || !_isSocialViewActive)
            {
                _currentSocialServiceSession = service;
                _isSocialViewActive = true;

                ShowPanel("social");
                UpdateSocialPanelView();
                UpdateAllSocialButtonAppearances();
            }
        }

        /// <summary>
        /// Chooses each social button's image file. A service that is not the current session gets
        /// its plain image, and the current one gets one of two session images depending on
        /// _isSocialViewActive. The voice chat files follow the saved platform setting.
        /// </summary>
        private void UpdateAllSocialButtonAppearances()
        {
            // Returns early when the social buttons have not been created yet, so callers can run
            // this at any point during setup.
            if (!sidebarButtons.ContainsKey("voicechat")) return;

            // VoiceChat button
            string vcIcon;
            if (_currentSocialServiceSession == SocialService.VoiceChat)
            {
                vcIcon = _isSocialViewActive ?
                    (SelectedChatPlatform == "Discord" ? "discord-off.png" : "guilded-off.png") :
                    (SelectedChatPlatform == "Discord" ? "discord-on.png" : "guilded-on.png");
            }
            else
            {
                vcIcon = SelectedChatPlatform == "Discord" ? "Discord.png" : "guilded.png";
            }
            SetButtonIcon("voicechat", vcIcon);

            // Instagram button
            string igIcon;
            if (_currentSocialServiceSession == SocialService.Instagram)
            {
                igIcon = _isSocialViewActive ? "insta-on.png" : "insta-off.png";
            }
            else
            {
                igIcon = "insta.png";
            }
            SetButtonIcon("instagram", igIcon);

            // WhatsApp button
            string waIcon;
            if (_currentSocialServiceSession == SocialService.WhatsApp)
            {
                waIcon = _isSocialViewActive ? "whats-on.png" : "whats-off.png";
            }
            else
            {
                waIcon = "whats.png";
            }
            SetButtonIcon("whatsapp", waIcon);

            // SetButtonIcon leaves images alone while the sidebar is expanded, so the text labels
            // are written back here for that mode.
            if (sidebarExpanded)
            {
                sidebarButtons["voicechat"].Text = SelectedChatPlatform;
                sidebarButtons["instagram"].Text = "Instagram";
                sidebarButtons["whatsapp"].Text = "WhatsApp";
            }
        }

        /// <summary>
        /// Loads an image from the application folder and stores a 24x24 copy on the button. The
        /// source image is disposed straight away because Image.FromFile keeps its file open until
        /// disposal. If the file is missing, the button shows the upper-cased first letter of its
        /// key, for example "instagram" gives "I". Any load error shows "X" instead.
        /// </summary>
        private void SetButtonIcon(string buttonName, string iconFileName)
        {
            if (sidebarButtons.TryGetValue(buttonName, out Button button))
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string iconPath = Path.Combine(baseDir, iconFileName);
                    if (File.Exists(iconPath))
                    {
                        // When the sidebar is expanded, an existing file is not loaded at all, and
                        // the button keeps the text that ToggleSidebar or
                        // UpdateAllSocialButtonAppearances gave it.
                        if (!sidebarExpanded)
                        {
                            Image sourceImage = Image.FromFile(iconPath);
                            button.Image?.Dispose();
                            button.Image = new Bitmap(sourceImage, new Size(24, 24));
                            sourceImage.Dispose();
                            button.Text = "";
                        }
                    }
                    else
                    {
                        button.Image = null;
                        button.Text = buttonName.Substring(0, 1).ToUpper();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading icon '{iconFileName}': {ex.Message}");
                    button.Image = null;
                    button.Text = "X";
                }
            }
        }
        #endregion

        #region Panel Management

        /// <summary>
        /// Fills the space beside the sidebar. Every content panel is added into it as a child, and
        /// ShowPanel toggles those children's visibility.
        /// </summary>
        private void CreateMainContentPanel()
        {
            mainContentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            this.Controls.Add(mainContentPanel);
        }

        /// <summary>
        /// CreateSocialContentPanel starts the asynchronous WebView2 setup, so the web view may not
        /// be ready when this method returns.
        /// </summary>
        private void InitializeAllPanelsContent()
        {
            CreateDashboardContent();
            CreateOptimizerContent();
            CreateNetworkContent();
            CreateSettingsContent();
            CreateHeroAIPanel();
            CreateSocialContentPanel();
        }

        /// <summary>
        /// Hides all content panels and shows the one whose Name corresponds to panelName. An
        /// unknown name leaves nothing visible, and the indicator is hidden when no sidebar button
        /// has that name.
        /// </summary>
        private void ShowPanel(string panelName)
        {
            // The hook is released on leaving the social panel only when no session remains. Any
            // other route that leaves the social panel with a session still set keeps the hook
            // installed.
            if (currentActivePanel == "social" && panelName != "social")
            {
                if (_currentSocialServiceSession == SocialService.None)
                {
                    ReleaseHook();
                }
            }

            foreach (Control ctrl in mainContentPanel.Controls)
                ctrl.Visible = false;

            // The floating AI button appears only on the dashboard and shrinks away on every other
            // panel.
            if (panelName == "dashboard")
                AnimateFloatingAiButtonShow();
            else
                AnimateFloatingAiButtonHide();

            // Only the HeroAI panel lays out right to left. Every other panel resets this to left
            // to right.
            if (panelName == "heroai")
                mainContentPanel.RightToLeft = RightToLeft.Yes;
            else
                mainContentPanel.RightToLeft = RightToLeft.No;

            string contentPanelName = "";
            switch (panelName)
            {
                case "dashboard": contentPanelName = "DashboardContentPanel"; break;
                case "optimizer": contentPanelName = "OptimizerContentPanel"; break;
                case "network": contentPanelName = "NetworkContentPanel"; break;
                case "settings": contentPanelName = "SettingsContentPanel"; break;
                case "heroai": contentPanelName = "geminiPanel"; break;
                case "social": contentPanelName = "SocialContentPanel"; break;
            }

            // An empty contentPanelName, which comes from an unmapped panelName, never matches a
            // child, so no panel is shown.
            if (mainContentPanel.Controls.ContainsKey(contentPanelName))
            {
                Control panel = mainContentPanel.Controls[contentPanelName];
                panel.Visible = true;
                panel.BringToFront();
                panel.Dock = DockStyle.Fill;
            }

            // For "social" no tuple name matches, because the social buttons are keyed by service.
            // All buttons therefore go muted, and only the indicator marks the active service.
            foreach (var item in sidebarButtons)
            {
                var tag = (Tuple<string, string>)item.Value.Tag;
                item.Value.ForeColor = tag.Item1 == panelName ? primaryAccentColor : mutedTextColor;
            }

            string buttonNameForIndicator = panelName;
            if (panelName == "social")
            {
                switch (_currentSocialServiceSession)
                {
                    case SocialService.VoiceChat: buttonNameForIndicator = "voicechat"; break;
                    case SocialService.Instagram: buttonNameForIndicator = "instagram"; break;
                    case SocialService.WhatsApp: buttonNameForIndicator = "whatsapp"; break;
                }
            }

            if (sidebarButtons.ContainsKey(buttonNameForIndicator))
            {
                // The indicator's Y is the same value the hover handlers in CreateSidebarButton
                // compare against.
                activeIndicator.Location = new Point(0, sidebarButtons[buttonNameForIndicator].Top);
                activeIndicator.Visible = true;
            }
            else
            {
                activeIndicator.Visible = false;
            }

            // Stored before the hook check. The next call reads it to detect that the user is
            // leaving the social panel.
            currentActivePanel = panelName;

            // The push-to-talk hook is needed only while the voice chat page is the shown panel.
            if (panelName == "social" && _currentSocialServiceSession == SocialService.VoiceChat)
            {
                SetHook();
            }

            UpdateAllSocialButtonAppearances();
            AdjustLayout();
        }

        /// <summary>
        /// Called after the chat platform is changed in Settings. Forcing the view active makes
        /// UpdateSocialPanelView navigate to the new platform's address and refreshes the icons.
        /// </summary>
        public void UpdateAndResetVoiceChat()
        {
            if (_currentSocialServiceSession == SocialService.VoiceChat)
            {
                _isSocialViewActive = true;
                UpdateSocialPanelView();
            }
            UpdateAllSocialButtonAppearances();
        }

        /// <summary>
        /// Shows a borderless, topmost 350x150 dialog. With autoCloseDelay above zero, in
        /// milliseconds, it is modeless, has no OK button and closes itself by timer, so 2000
        /// closes it after about two seconds. With zero or less it is modal and is disposed once
        /// closed.
        /// </summary>
        public void ShowCustomMessageBox(string title, string message, CustomMessageBoxType type, int autoCloseDelay = 0)
        {
            Form msgBox = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(350, 150),
                BackColor = cardColor,
                ShowInTaskbar = false,
                TopMost = true
            };

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Color.FromArgb(24, 26, 31)
            };

            Label msgTitle = new Label
            {
                Text = title,
                ForeColor = textColor,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 7),
                AutoSize = true
            };

            Button btnClose = new Button
            {
                Text = "✕",
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                ForeColor = textColor,
                Width = 30,
                Height = 30,
                Font = new Font("Segoe UI", 8)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => msgBox.Close();

            titleBar.Controls.Add(msgTitle);
            titleBar.Controls.Add(btnClose);

            Label msgText = new Label
            {
                Text = message,
                ForeColor = textColor,
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 40, 10, 10)
            };

            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(80, 30),
                Location = new Point((msgBox.Width - 80) / 2, msgBox.Height - 40),
                BackColor = primaryAccentColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) => msgBox.Close();

            Label iconLabel = new Label
            {
                Font = new Font("Segoe UI Emoji", 20),
                AutoSize = true,
                Location = new Point(10, 40)
            };
            // Any type outside these three cases leaves the icon label empty.
            switch (type)
            {
                case CustomMessageBoxType.Information:
                    iconLabel.Text = "ℹ️";
                    iconLabel.ForeColor = primaryAccentColor;
                    break;
                case CustomMessageBoxType.Warning:
                    iconLabel.Text = "⚠️";
                    iconLabel.ForeColor = Color.Orange;
                    break;
                case CustomMessageBoxType.Error:
                    iconLabel.Text = "❌";
                    iconLabel.ForeColor = boostButtonInactiveColor;
                    break;
            }

            if (autoCloseDelay > 0)
            {
                btnOk.Visible = false;
                System.Windows.Forms.Timer autoCloseTimer = new System.Windows.Forms.Timer();
                autoCloseTimer.Interval = autoCloseDelay;
                // The timer disposes itself after closing the box, so each auto-closing message
                // cleans up its own timer.
                autoCloseTimer.Tick += (s, e) =>
                {
                    msgBox.Close();
                    autoCloseTimer.Dispose();
                };
                autoCloseTimer.Start();
            }

            msgBox.Controls.AddRange(new Control[] { titleBar, msgText, btnOk, iconLabel });
            // msgText fills the form, so the icon is brought to the front to stay visible on top
            // of it.
            iconLabel.BringToFront();
            // The modeless path returns at once. The modal path blocks until the dialog closes and
            // then disposes it explicitly.
            if (autoCloseDelay > 0)
                msgBox.Show();
            else
            {
                msgBox.ShowDialog();
                msgBox.Dispose();
            }
        }
        #endregion

        #region WebView2 Content (عمومی)

        /// <summary>
        /// Stacks a WebView2 and a static PictureBox, both filling the social panel, and
        /// UpdateSocialPanelView shows one of them at a time. InitializeSocialWebViewAsync is async
        /// void and returns at its first await, so CoreWebView2 stays null until setup completes.
        /// </summary>
        private void CreateSocialContentPanel()
        {
            socialContentPanel = new Panel
            {
                Name = "SocialContentPanel",
                Dock = DockStyle.Fill,
                BackColor = bgColor,
                Padding = new Padding(60, 30, 0, 0),
            };
            mainContentPanel.Controls.Add(socialContentPanel);

            webView2 = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Name = "webViewSocial",
                Dock = DockStyle.Fill,
                Visible = true,
                Margin = new Padding(15, 5, 10, 0)
            };

            socialStaticPictureBox = new PictureBox
            {
                Name = "socialStaticPictureBox",
                Dock = DockStyle.Fill,
                Visible = false,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Margin = new Padding(15, 5, 10, 0)
            };

            InitializeSocialWebViewAsync();

            socialContentPanel.Controls.Add(webView2);
            socialContentPanel.Controls.Add(socialStaticPictureBox);
        }

        /// <summary>
        /// Maps the session to a page address and a picture file. An active view shows the web page
        /// and navigates only when the current Source differs, so repeat calls do not reload the
        /// page. An inactive view blanks the page and shows the picture. No session hides both
        /// controls.
        /// </summary>
        private void UpdateSocialPanelView()
        {
            string url = "";
            string imagePath = "";

            switch (_currentSocialServiceSession)
            {
                case SocialService.VoiceChat:
                    url = SelectedChatPlatform == "Discord" ? "https://discord.com/login" : "https://www.guilded.gg/";
                    imagePath = SelectedChatPlatform == "Discord" ? "Discord-menu.png" : "Guilded-menu.png";
                    break;
                case SocialService.Instagram:
                    url = "https://www.instagram.com/";
                    imagePath = "insta-pic.png";
                    break;
                case SocialService.WhatsApp:
                    url = "https://web.whatsapp.com/";
                    imagePath = "whats-pic.png";
                    break;
                default:
                    webView2.Visible = false;
                    socialStaticPictureBox.Visible = false;
                    return;
            }

            if (_isSocialViewActive)
            {
                webView2.Visible = true;
                socialStaticPictureBox.Visible = false;
                // Before WebView2 setup finishes, this skips navigation and leaves the web view
                // empty.
                if (webView2.CoreWebView2 != null)
                {
                    if (webView2.Source == null || webView2.Source.ToString() != url)
                    {
                        webView2.CoreWebView2.Navigate(url);
                    }
                }
            }
            else
            {
                if (webView2.CoreWebView2 != null && webView2.Source.ToString() != "about:blank")
                {
                    // Navigating to about:blank unloads the live page while the static picture is
                    // shown.
                    webView2.CoreWebView2.Navigate("about:blank");
                }
                webView2.Visible = false;
                socialStaticPictureBox.Visible = true;

                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string fullImagePath = Path.Combine(baseDir, imagePath);
                    // The previous image is disposed only after the picture box holds its
                    // replacement, so the box never refers to a disposed image.
                    Image previousImage = socialStaticPictureBox.Image;
                    if (File.Exists(fullImagePath))
                    {
                        socialStaticPictureBox.Image = Image.FromFile(fullImagePath);
                    }
                    else
                    {
                        socialStaticPictureBox.Image = null;
                    }
                    previousImage?.Dispose();
                }
                catch (Exception ex)
                {
                    // Any error while loading the picture is reported in a modal error box.
                    ShowCustomMessageBox("Image Load Error", $"Failed to load {imagePath}.\n\nError: {ex.Message}", CustomMessageBoxType.Error);
                }
            }
        }
        /// <summary>
        /// Dispatches a synthetic KeyboardEvent on the page's document. For ("keydown", "v", 86)
        /// the script becomes document.dispatchEvent(new KeyboardEvent('keydown',
        /// {"key":"v","code":"KeyV","keyCode":86,"which":86,"bubbles":true,"cancelable":true})).
        /// Because the method is async void, the hook callback calls it without waiting for the
        /// script to run.
        /// </summary>
        public async void SimulatePttKeyEvent(string eventType, string key, int keyCode)
        {
            if (webView2 != null && webView2.CoreWebView2 != null)
            {
                var options = new { key = key, code = "Key" + key.ToUpper(), keyCode = keyCode, which = keyCode, bubbles = true, cancelable = true };
                string eventObjectJson = System.Text.Json.JsonSerializer.Serialize(options);
                string script = $"document.dispatchEvent(new KeyboardEvent('{eventType}', {eventObjectJson}));";
                await webView2.ExecuteScriptAsync(script);
            }
        }
        /// <summary>
        /// Creates a WebView2 environment in the shared cache folder and binds the control to it.
        /// If that fails, the user sees a message box and the social panel's contents are replaced
        /// by an error label.
        /// </summary>
        private async void InitializeSocialWebViewAsync()
        {
            try
            {
                string userDataFolder = Helpers.SharedPaths.WebView2CachePath;
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView2.EnsureCoreWebView2Async(env);
                // Starting on about:blank gives the control a non-null Source before any social
                // page has been loaded.
                webView2.CoreWebView2.Navigate("about:blank");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"WebView2 could not be initialized. Please ensure the runtime is installed.\nError: {ex.Message}", "WebView2 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Label errorLabel = new Label { Text = "WebView2 Runtime is not installed.", ForeColor = textColor, Font = new Font("Segoe UI", 12), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
                socialContentPanel.Controls.Clear();
                socialContentPanel.Controls.Add(errorLabel);
            }
        }
        #endregion

        #region Keyboard Hook

        /// <summary>
        /// Matches the native signature Windows expects for a low-level keyboard hook procedure.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        /// <summary>
        /// The delegate handed to SetWindowsHookEx must stay referenced by a field for as long as
        /// the hook is installed, or the garbage collector could free it while native code still
        /// calls it.
        /// </summary>
        private readonly LowLevelKeyboardProc _proc;
        /// <summary>
        /// IntPtr.Zero means no hook is installed. SetHook and ReleaseHook both test it, so
        /// repeated calls to either one do nothing.
        /// </summary>
        private IntPtr _hookID = IntPtr.Zero;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Installs a system-wide low-level keyboard hook (thread id 0) tied to this process's main
        /// module. If the call fails, the handle stays zero and a later SetHook tries again.
        /// </summary>
        private void SetHook()
        {
            if (_hookID == IntPtr.Zero)
            {
                using (Process curProcess = Process.GetCurrentProcess())
                using (ProcessModule curModule = curProcess.MainModule)
                {
                    _hookID = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(curModule.ModuleName), 0);
                }
            }
        }

        /// <summary>
        /// Removes the hook and clears the handle so a later SetHook can install a new one.
        /// </summary>
        private void ReleaseHook()
        {
            if (_hookID != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hookID);
                _hookID = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Checks each keyboard event against the push-to-talk key. A negative nCode must be passed
        /// straight on. lParam points to a KBDLLHOOKSTRUCT whose first field is the virtual-key
        /// code, which is why a single ReadInt32 is enough.
        /// </summary>
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int vkCode = Marshal.ReadInt32(lParam);
                Keys pressedKey = (Keys)vkCode;

                // The hotkey is read from settings on every event, so a key chosen in Settings
                // takes effect at once. F10 is used when no key is saved.
                string savedHotkeyStr = Properties.Settings.Default.PttHotkey;
                Keys pttKey = Keys.F10;
                if (!string.IsNullOrEmpty(savedHotkeyStr))
                {
                    Enum.TryParse(savedHotkeyStr, out pttKey);
                }

                // Forwarding applies only while the voice chat page is live. With the picture view
                // or another service, the key passes through normally.
                if (pressedKey == pttKey &&
                    _currentSocialServiceSession == SocialService.VoiceChat &&
                    _isSocialViewActive)
                {
                    if (wParam == (IntPtr)WM_KEYDOWN)
                    {
                        SimulatePttKeyEvent("keydown", "v", 86);
                    }
                    else if (wParam == (IntPtr)WM_KEYUP)
                    {
                        SimulatePttKeyEvent("keyup", "v", 86);
                    }
                    // Returning a non-zero value swallows the key, so other applications do not
                    // receive the push-to-talk key while it drives the page.
                    return (IntPtr)1;
                }
            }
            // Every other event, and every event with a negative nCode, goes to the next hook in
            // the chain.
            return CallNextHookEx(_hookID, nCode, wParam, lParam);
        }
        #endregion

        #region AI Button

        /// <summary>
        /// Builds the HeroAI panel with only a title. Its Name is the one ShowPanel maps from
        /// "heroai".
        /// </summary>
        private void CreateHeroAIPanel()
        {
            Panel geminiPanel = new Panel { Name = "geminiPanel", BackColor = bgColor, Padding = new Padding(52, 38, 52, 0) };
            geminiPanel.Controls.Add(new Label { Text = "HeroAI", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = textColor, AutoSize = true, Location = new Point(52, 38) });
            mainContentPanel.Controls.Add(geminiPanel);
        }

        private void PulseAnimationTimer_Tick(object sender, EventArgs e)
        {
            // Grows the button one pixel a tick for PulseAnimationSteps ticks, then shrinks it back.
            int change = pulseGrowing ? 1 : -1;
            floatingAiButton.Size = new Size(floatingAiButton.Width + change, floatingAiButton.Height + change);
            UpdateFloatingAiButtonPosition();
            // The step counter resets between the growing and shrinking phases. The pulse
            // therefore runs two equal phases and leaves the button at its starting size.
            if (++currentPulseStep < PulseAnimationSteps) return;
            currentPulseStep = 0;
            if (pulseGrowing) pulseGrowing = false;
            else pulseAnimationTimer.Stop();
        }

        /// <summary>
        /// Creates the hidden 60x60 AI button on the form itself rather than inside
        /// mainContentPanel, so it floats above the panels, and sets up its show/hide animation and
        /// periodic pulse timers.
        /// </summary>
        private void CreateFloatingAiButton()
        {
            floatingAiButton = new PictureBox
            {
                Size = new Size(60, 60),
                BackColor = Color.FromArgb(150, 50, 50, 50),
                Image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ai-icon.png")),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Cursor = Cursors.Hand,
                Visible = false
            };

            // The 200 ms wait lets the hide animation run its 10 steps at 15 ms, about 150 ms,
            // before the panel switch.
            floatingAiButton.Click += async (s, e) =>
            {
                AnimateFloatingAiButtonHide();
                await Task.Delay(200);
                ShowPanel("heroai");
            };

            this.Controls.Add(floatingAiButton);
            floatingAiButton.BringToFront();
            UpdateFloatingAiButtonPosition();

            aiButtonAnimationTimer = new System.Windows.Forms.Timer { Interval = 15 };
            aiButtonAnimationTimer.Tick += AiButtonAnimationTimer_Tick;

            // Every 7 seconds it starts a pulse, but only if the button is visible and no pulse is
            // already running.
            aiButtonPulseTimer = new System.Windows.Forms.Timer { Interval = 7000 };
            aiButtonPulseTimer.Tick += (s, e) =>
            {
                if (floatingAiButton.Visible && !pulseAnimationTimer.Enabled)
                {
                    pulseGrowing = true;
                    currentPulseStep = 0;
                    pulseAnimationTimer.Start();
                }
            };
        }

        private void SetFloatingAiButtonRegion()
        {
        }

        /// <summary>
        /// Keeps the button 95px from the left and its bottom edge 32px above the client area's
        /// bottom. Size changes during animation therefore grow or shrink it upward and to the
        /// right.
        /// </summary>
        private void UpdateFloatingAiButtonPosition()
        {
            if (floatingAiButton != null)
            {
                floatingAiButton.Location = new Point(95, this.ClientSize.Height - floatingAiButton.Height - 32);
            }
        }

        /// <summary>
        /// Tag holds the direction, "show" or "hide". The step moves between 0 and 10 and is turned
        /// into a size with an ease-out cubic. For example, step 5 gives progress 0.5, scale 1 -
        /// 0.125 = 0.875 and a 52px button, and step 1 gives scale 0.271 and 16px.
        /// </summary>
        private void AiButtonAnimationTimer_Tick(object sender, EventArgs e)
        {
            string animationDirection = aiButtonAnimationTimer.Tag as string;
            if (animationDirection == "show")
            {
                if (currentAiButtonAnimationStep < 10) currentAiButtonAnimationStep++;
                else aiButtonAnimationTimer.Stop();
            }
            else
            {
                if (currentAiButtonAnimationStep > 0) currentAiButtonAnimationStep--;
                else { aiButtonAnimationTimer.Stop(); floatingAiButton.Visible = false; }
            }

            float progress = currentAiButtonAnimationStep / 10.0f;
            float scale = 1 - (float)Math.Pow(1 - progress, 3);

            // Resizing is skipped until the control's window handle exists.
            if (floatingAiButton.IsHandleCreated)
            {
                floatingAiButton.Size = new Size((int)(60 * scale), (int)(60 * scale));
                UpdateFloatingAiButtonPosition();
            }
        }

        private async void FloatingAiButton_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns early if the button is already showing. Otherwise it restarts the grow animation
        /// from step 0 and starts the periodic pulse half a second later, after the grow animation
        /// has finished.
        /// </summary>
        private async void AnimateFloatingAiButtonShow()
        {
            if (floatingAiButton.Visible && aiButtonAnimationTimer.Tag as string == "show") return;

            floatingAiButton.Visible = true;
            floatingAiButton.BringToFront();
            currentAiButtonAnimationStep = 0;
            aiButtonAnimationTimer.Tag = "show";
            aiButtonAnimationTimer.Start();

            await Task.Delay(500);

            aiButtonPulseTimer.Start();
        }

        private void AnimateFloatingAiButtonHide()
        {
            // Pulses stop even when the button is already hidden. Otherwise the shrink starts from
            // full size at step 10.
            aiButtonPulseTimer.Stop();

            if (!floatingAiButton.Visible) return;
            currentAiButtonAnimationStep = 10;
            aiButtonAnimationTimer.Tag = "hide";
            aiButtonAnimationTimer.Start();
        }
        #endregion

        #region Optimizer & Settings

        /// <summary>
        /// Builds the optimizer page. Its toggle button reverts the changes when any replaced power
        /// plan is recorded and applies them otherwise.
        /// </summary>
        private void CreateOptimizerContent()
        {
            Panel pnlOptimizerContent = new Panel { Name = "OptimizerContentPanel", BackColor = bgColor, Padding = new Padding(52, 38, 0, 0) };
            mainContentPanel.Controls.Add(pnlOptimizerContent);

            Label lblOptimizerTitle = new Label { Text = "Optimizer", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = textColor, AutoSize = true, Location = new Point(52, 38) };
            optimizerStatusLabel = new Label { Font = new Font("Segoe UI", 10F), ForeColor = mutedTextColor, AutoSize = true, Location = new Point(52, 90) };
            optimizerToggleButton = new Button { Size = new Size(260, 45), Location = new Point(52, 130), BackColor = primaryAccentColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            optimizerToggleButton.FlatAppearance.BorderSize = 0;
            optimizerToggleButton.Click += async (s, e) =>
            {
                if (replacedPowerSchemes.Count > 0) DeactivateOptimizer();
                else await ActivateOptimizer();
            };
            pnlOptimizerContent.Controls.AddRange(new Control[] { lblOptimizerTitle, optimizerStatusLabel, optimizerToggleButton });
            UpdateOptimizerStateUI();
        }

        private void UpdateOptimizerStateUI()
        {
            // A non-empty replacedPowerSchemes list is the only sign that optimizations are
            // applied.
            bool applied = replacedPowerSchemes.Count > 0;
            optimizerStatusLabel.Text = applied ? "Power plan: High performance (optimized)" : "Power plan: unchanged";
            optimizerToggleButton.Text = applied ? "Revert Optimizations" : "Apply Optimizations";
        }

        /// <summary>
        /// Records the active power plan and switches to High performance, flashing the boost
        /// button while it works.
        /// </summary>
        private async Task ActivateOptimizer()
        {
            // The boost button flashes only while the powercfg commands run, and the toggle is
            // disabled so it cannot be pressed a second time meanwhile.
            magicBoostFlashCounter = 0;
            magicBoostFlashTimer.Start();
            optimizerToggleButton.Enabled = false;
            try
            {
                // Reads the active plan and pulls its GUID out of powercfg's output with the
                // pattern 8-4-4-4-12 hex digits. A failed command or missing GUID throws with that
                // output as the message.
                var (exitCode, output) = await Task.Run(() => RunCommand("powercfg", "/getactivescheme"));
                var activeScheme = System.Text.RegularExpressions.Regex.Match(output, @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}");
                if (exitCode != 0 || !activeScheme.Success) throw new Exception(output);

                (exitCode, output) = await Task.Run(() => RunCommand("powercfg", "/setactive SCHEME_MIN"));
                if (exitCode != 0) throw new Exception(output);
                // The old plan is recorded only after the switch to SCHEME_MIN, powercfg's alias
                // for High performance, has succeeded. A failure therefore leaves nothing to
                // revert.
                replacedPowerSchemes.Add(activeScheme.Value);
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Optimizer Error", ex.Message, CustomMessageBoxType.Error);
            }
            finally
            {
                magicBoostFlashTimer.Stop();
                optimizerToggleButton.Enabled = true;
                UpdateOptimizerStateUI();
                UpdateConnectionStateUI();
            }
        }

        private void DeactivateOptimizer()
        {
            RevertCurrentlyAppliedOptimizations();
        }

        /// <summary>
        /// Restores the recorded power plans, newest first, so the oldest ends active, and forgets them.
        /// </summary>
        public void RevertCurrentlyAppliedOptimizations()
        {
            // For example, a list of [A, B] restores B first and then A, which leaves A active.
            for (int i = replacedPowerSchemes.Count - 1; i >= 0; i--)
            {
                RunCommand("powercfg", $"/setactive {replacedPowerSchemes[i]}");
            }
            replacedPowerSchemes.Clear();
            UpdateOptimizerStateUI();
        }

        /// <summary>
        /// Read from settings on every access, so a platform change is seen immediately everywhere
        /// it is used.
        /// </summary>
        private string SelectedChatPlatform => Properties.Settings.Default.SelectedChatPlatform;

        /// <summary>
        /// Builds the settings page, which holds a chat platform dropdown and a push-to-talk key
        /// capture box. Each edit is saved to settings straight away.
        /// </summary>
        private void CreateSettingsContent()
        {
            Panel pnlSettingsContent = new Panel { Name = "SettingsContentPanel", BackColor = bgColor, Padding = new Padding(52, 38, 0, 0) };
            mainContentPanel.Controls.Add(pnlSettingsContent);

            Label lblSettingsTitle = new Label { Text = "Settings", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = textColor, AutoSize = true, Location = new Point(52, 38) };
            Label lblChatPlatform = new Label { Text = "Voice Chat Platform:", Font = new Font("Segoe UI", 10F), ForeColor = textColor, AutoSize = true, Location = new Point(52, 90) };
            ModernDropDown chatPlatformDropDown = new ModernDropDown { Name = "chatPlatformDropDown", Location = new Point(52, 115), Width = 260, Height = 35, Items = new List<string> { "Discord", "Guilded" }, Font = new Font("Segoe UI", 10F) };
            // A saved platform that is not in the list gives IndexOf -1, and Math.Max turns that
            // into 0, so the first item is selected.
            chatPlatformDropDown.SelectedIndex = Math.Max(0, chatPlatformDropDown.Items.IndexOf(SelectedChatPlatform));
            chatPlatformDropDown.SelectedIndexChanged += (s, e) =>
            {
                if (chatPlatformDropDown.SelectedItem == null) return;
                Properties.Settings.Default.SelectedChatPlatform = chatPlatformDropDown.SelectedItem;
                Properties.Settings.Default.Save();
                // Saving comes first, so UpdateAndResetVoiceChat reads the new platform through
                // SelectedChatPlatform.
                UpdateAndResetVoiceChat();
            };

            Label lblPttHotkey = new Label { Text = "Push-to-Talk Key (press a key):", Font = new Font("Segoe UI", 10F), ForeColor = textColor, AutoSize = true, Location = new Point(52, 170) };
            TextBox txtPttHotkey = new TextBox { Name = "pttHotkeyTextBox", Location = new Point(52, 195), Width = 260, ReadOnly = true, BackColor = cardColor, ForeColor = textColor, Font = new Font("Segoe UI", 10F) };
            // Shows F10 when no key is saved, which matches the default HookCallback falls back
            // to.
            txtPttHotkey.Text = string.IsNullOrEmpty(Properties.Settings.Default.PttHotkey) ? Keys.F10.ToString() : Properties.Settings.Default.PttHotkey;
            // Stores the Keys enum name, for example "F9", which HookCallback parses back with
            // Enum.TryParse. SuppressKeyPress keeps the key from also being typed into the box.
            txtPttHotkey.KeyDown += (s, e) =>
            {
                txtPttHotkey.Text = e.KeyCode.ToString();
                Properties.Settings.Default.PttHotkey = e.KeyCode.ToString();
                Properties.Settings.Default.Save();
                e.SuppressKeyPress = true;
            };

            pnlSettingsContent.Controls.AddRange(new Control[] { lblSettingsTitle, lblChatPlatform, chatPlatformDropDown, lblPttHotkey, txtPttHotkey });
        }
        #endregion

        #region Misc & Drawing

        /// <summary>
        /// Alternates the boost button's colours on each tick. An even count shows the active
        /// colour with white text and an odd count shows yellow with black text.
        /// </summary>
        private void MagicBoostFlashTimer_Tick(object sender, EventArgs e)
        {
            magicBoostFlashCounter++;

            if (magicBoostButton != null)
            {
                magicBoostButton.BackColor = magicBoostFlashCounter % 2 == 0 ? boostButtonActiveColor : boostYellow;
                magicBoostButton.ForeColor = magicBoostFlashCounter % 2 == 0 ? Color.White : Color.Black;
            }
        }

        /// <summary>
        /// Paints every server as a 10px dot, the origin in _iranMapCoords as a 14px dot, and, when
        /// a destination code is known, a curved arc from the origin to that server. The arc's
        /// colour shows whether the network is connected.
        /// </summary>
        private void worldMapPictureBox_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PictureBox picBox = sender as PictureBox;
            if (picBox == null || picBox.Image == null) return;

            // 1. همه سرورها را رسم کن
            foreach (var coordPair in _serverMapCoords)
            {
                Point serverPoint = TranslateImageToPanelCoordinates(coordPair.Value, picBox);
                using (SolidBrush serverBrush = new SolidBrush(primaryAccentColor))
                {
                    g.FillEllipse(serverBrush, serverPoint.X - 5, serverPoint.Y - 5, 10, 10);
                }
            }
            Point translatedIranPoint = TranslateImageToPanelCoordinates(_iranMapCoords, picBox);
            using (SolidBrush iranBrush = new SolidBrush(boostButtonInactiveColor))
            {
                g.FillEllipse(iranBrush, translatedIranPoint.X - 7, translatedIranPoint.Y - 7, 14, 14);
            }

            if (!string.IsNullOrEmpty(_currentDestinationServerCode) && _serverMapCoords.ContainsKey(_currentDestinationServerCode))
            {
                Point startPoint = translatedIranPoint;
                Point endPoint = TranslateImageToPanelCoordinates(_serverMapCoords[_currentDestinationServerCode], picBox);

                Color lineColor = isNetworkConnected ? boostButtonActiveColor : boostButtonInactiveColor;
                using (Pen arcPen = new Pen(lineColor, 2.5f))
                {
                    using (GraphicsPath arcPath = new GraphicsPath())
                    {
                        int controlPointOffset = 70;
                        // The control points sit at one third and two thirds of the horizontal
                        // distance, 70px above the start. For start (100,200) and end (400,100),
                        // the end is higher, so both Ys become 200 + (-100) / 2 - 70 = 80. That
                        // keeps the arc peaking above both points.
                        Point controlPoint1 = new Point(startPoint.X + (endPoint.X - startPoint.X) / 3, startPoint.Y - controlPointOffset);
                        Point controlPoint2 = new Point(startPoint.X + 2 * (endPoint.X - startPoint.X) / 3, startPoint.Y - controlPointOffset);
                        if (endPoint.Y < startPoint.Y)
                        {
                            controlPoint1.Y = startPoint.Y + (endPoint.Y - startPoint.Y) / 2 - controlPointOffset;
                            controlPoint2.Y = startPoint.Y + (endPoint.Y - startPoint.Y) / 2 - controlPointOffset;
                        }
                        arcPath.AddBezier(startPoint, controlPoint1, controlPoint2, endPoint);
                        g.DrawPath(arcPen, arcPath);
                    }
                }
            }
        }

        #endregion
    }
}
