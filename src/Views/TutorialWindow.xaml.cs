/*
 * Runs the first-run tutorial as a five-page wizard. The pages are built once, held in a fixed
 * array and shown one at a time in ContentFrame by index. Back and Next change the index, animate
 * the swap through PageTransitions, and redraw the back button and a row of progress dots. Next on
 * the last page saves the choices the pages left in Application.Current.Properties, fades the
 * owner in if there is one and closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Selmelia.Utilities;
using Selmelia.Views.TutorialPages;

namespace Selmelia.Views
{
    public partial class TutorialWindow : Window
    {
        private LicenseActivationPage licenseActivationPage;
        private WelcomePage welcomePage;
        private FeaturesOverviewPage featuresOverviewPage;
        private ThemeSelectionPage themeSelectionPage;
        private CompletionPage completionPage;
        /// <summary>
        /// Index of the page on screen, kept between 0 and pages.Length - 1 by the Back and Next
        /// handlers.
        /// </summary>
        private int currentPageIndex = 0;
        private UserControl[] pages;

        public string T(string key, params object[] args)
        {
            var format = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public TutorialWindow()
        {
            InitializeComponent();

            Title = T("Welcome to QuickRemove");

            welcomePage = new WelcomePage();
            featuresOverviewPage = new FeaturesOverviewPage();

            licenseActivationPage = new LicenseActivationPage();
            themeSelectionPage = new ThemeSelectionPage();

            completionPage = new CompletionPage();

            // Array order is the wizard order, and its length drives both the progress dots and
            // the last-page check in NextButton_Click.
            pages = new UserControl[]
            {
                welcomePage,
                featuresOverviewPage,
                licenseActivationPage,
                themeSelectionPage,
                completionPage
            };

            // The first page is assigned directly, with no animation.
            ContentFrame.Content = pages[currentPageIndex];
            UpdateNavigationButtons();

            Loaded += OnLoaded;
            
            if (Owner != null)
            {
                Owner.Opacity = 0;
            }
        }

        public void RefreshThemeOptions()
        {
            // Forwards to the same page object that sits in pages, so the refresh is visible when
            // that page is shown.
            themeSelectionPage.RefreshThemeOptions();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Falls back to "Dark" when no theme string is stored.
            var currentTheme = Application.Current.Properties["CurrentTheme"] as string ?? "Dark";
            (Application.Current as App)?.ApplyTheme(currentTheme);
        }

        private void UpdateNavigationButtons()
        {
            // Hidden rather than Collapsed keeps the button's layout space, so nothing shifts on
            // the first page.
            btnBack.Visibility = currentPageIndex > 0 ? Visibility.Visible : Visibility.Hidden;
            UpdateProgressIndicator();
        }

        private void UpdateProgressIndicator()
        {
            // Dots are rebuilt on each move, one per page: blue for the current index and grey
            // otherwise. With five pages at index 2, the third dot is blue.
            ProgressPanel.Children.Clear();

            for (int i = 0; i < pages.Length; i++)
            {
                var dot = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Margin = new Thickness(5, 0, 5, 0),
                    Fill = i == currentPageIndex
                        ? new SolidColorBrush(Color.FromRgb(0, 120, 215))
                        : new SolidColorBrush(Color.FromRgb(200, 200, 200))
                };
                ProgressPanel.Children.Add(dot);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentPageIndex > 0)
            {
                currentPageIndex--;
                // The index and dots update at once, while the frame shows the new page only after
                // the fade-out completes.
                PageTransitions.NavigateWithAnimation(ContentFrame, pages[currentPageIndex]);
                UpdateNavigationButtons();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // On the last page, Next finishes the tutorial instead of advancing.
            if (currentPageIndex < pages.Length - 1)
            {
                currentPageIndex++;
                PageTransitions.NavigateWithAnimation(ContentFrame, pages[currentPageIndex]);
                UpdateNavigationButtons();
            }
            else
            {
                // Reached the end - save settings and close
                SaveSettings();
                
                // The owner is made visible at zero opacity and faded in over 300 ms. The tutorial
                // closes only when that fade completes, so both windows are on screen briefly.
                if (Owner != null)
                {
                    Owner.Opacity = 0;
                    Owner.Visibility = Visibility.Visible;

                    var fadeIn = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };

                    fadeIn.Completed += (s, ea) => Close();

                    Owner.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                }
                else
                {
                    Close();
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // However the window closes, an owner left partly transparent is restored to full
            // opacity and made visible.
            if (Owner != null && Owner.Opacity < 1)
            {
                Owner.Opacity = 1;
                Owner.Visibility = Visibility.Visible;
            }
        }

        private void SaveSettings()
        {
            // Starts from the stored settings, so only the first-run flag, theme and language
            // change and every other field is written back as loaded.
            SettingsData settings = UserSettings.LoadSettings();
            settings.FirstRunCompleted = true;

            // Save selected theme
            if (Application.Current.Properties["SelectedTheme"] is string theme)
            {
                // Theme and language are saved only when a page stored them as strings, and each
                // is applied at once as well as persisted.
                settings.Theme = theme;
                (Application.Current as App)?.ApplyTheme(theme);
            }

            // Save selected language
            if (Application.Current.Properties["SelectedLanguage"] is string language)
            {
                settings.PreferredLanguage = language;
                LocalizationManager.Instance.SetLanguage(language);
            }

            UserSettings.SaveSettings(settings);
        }
    }
}
