/*
 * Shows the upgrade offers on a tutorial page: fixed Basic and Pro prices, each labelled as a
 * lifetime license. Each upgrade button records the chosen tier under "SelectedUpgrade" in
 * Application.Current.Properties, then opens that tier's checkout page in the default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class FeaturesOverviewPage : UserControl
    {
        private const string BasicPrice = "$19.99";
        private const string ProPrice = "$39.99";
        private const string BasicItemId = "741168";
        private const string ProItemId = "741169";
        private const string LifetimeLabel = "Lifetime License";

        private string T(string key, params object[] args)
        {
            var format = LocalizationManager.Instance.Translate(key);
            // Formats only when arguments are passed, so a translation containing literal braces
            // is returned unchanged when called with a key alone.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        /// <summary>
        /// Builds a checkout address that adds exactly one unit of the given item id to the cart.
        /// </summary>
        private static string BuildCheckoutUrl(string itemId)
        {
            return $"https://store.example/checkout/?add-to-cart={itemId}&quantity=1";
        }
        
        public FeaturesOverviewPage()
        {
            InitializeComponent();
            
            UpgradeBasicButton.Content = T("Upgrade to Basic");
            UpgradeProButton.Content = T("Upgrade to Pro");
            UpdatePricingDisplay();
        }

        private void UpdatePricingDisplay()
        {
            // Each price block and its duration block are filled together, under the price block's
            // null check.
            if (BasicPriceText != null)
            {
                BasicPriceText.Text = BasicPrice;
                BasicDurationText.Text = LifetimeLabel;
            }

            if (ProPriceText != null)
            {
                ProPriceText.Text = ProPrice;
                ProDurationText.Text = LifetimeLabel;
            }
        }

        private void UpgradePro_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Properties["SelectedUpgrade"] = "Pro";
            // UseShellExecute lets the system open the address with its default handler instead of
            // starting it as an executable.
            Process.Start(new ProcessStartInfo(BuildCheckoutUrl(ProItemId)) { UseShellExecute = true });
        }

        private void UpgradeBasic_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Properties["SelectedUpgrade"] = "Basic";
            Process.Start(new ProcessStartInfo(BuildCheckoutUrl(BasicItemId)) { UseShellExecute = true });
        }
    }
}
