/*
 * Asks the Microsoft Store for this app's license and records the outcome as a plan string in
 * static state: "pro" for an active full license, "freepro" for an active trial, and "free" for an
 * inactive or null license. The inactive case also raises the trial-expired flag. If the Store
 * call throws, the plan falls back to "freepro" and an information box is shown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Windows.Services.Store;

namespace TenkoNote;

public static class LicenseManager
{
    /// <summary>
    /// Holds "free" until CheckLicenseAsync finishes, so reading it earlier gives that default.
    /// </summary>
    public static string CurrentUserPlan { get; private set; } = "free";
    public static bool ShowTrialExpiredMessage { get; set; } = false;

    public static async Task CheckLicenseAsync()
    {
        try
        {
            StoreContext context = StoreContext.GetDefault();
            StoreAppLicense license = await context.GetAppLicenseAsync();

            if (license != null && license.IsActive)
            {
                if (!license.IsTrial)
                {
                    CurrentUserPlan = "pro";
                }
                else
                {
                    CurrentUserPlan = "freepro";
                }
            }
            else
            {
                CurrentUserPlan = "free";
                ShowTrialExpiredMessage = true; 
            }
        }
        catch (Exception)
        {
            // 【フェイルセーフ】Storeとの通信に失敗しても、ユーザーをフリーに戻さず
            // 「freepro（体験版のフル機能）」として扱う
            CurrentUserPlan = "freepro"; 

            System.Windows.MessageBox.Show(
                "Microsoft Storeのライセンス情報を一時的に確認できませんでした。\n" +
                "一時的にお試しモード（フル機能）で起動します。",
                "お知らせ",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information
            );
        }
    }
}
