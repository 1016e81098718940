/*
 * Runs the settings dialog with OK and then with Cancel against the stored settings, saving the
 * user's own values first and writing them back afterwards whatever the outcome.
 */
using DinoSaver;
using Xunit;

public class SettingsTests
{
    // The /c job: OK keeps the boxes' values for the next run, Cancel leaves the saved ones.
    [Fact]
    public void DialogOkSavesAndCancelKeeps()
    {
        Settings mine = Settings.Load();
        try { OkAndCancel(); } finally { mine.Save(); }
    }

    static void OkAndCancel()
    {
        // Known starting values, so each later check shows which click wrote them.
        new Settings { DensityScale = 1f, SceneSeconds = 30f }.Save();
        using (var f = new SettingsForm(Settings.Load()))
        {
            f.Show();
            f.Density.Value = 1.5m; f.Seconds.Value = 12m;
            ((System.Windows.Forms.Button)f.AcceptButton).PerformClick();
        }
        Settings s = Settings.Load();
        Assert.Equal(1.5f, s.DensityScale); Assert.Equal(12f, s.SceneSeconds);

        // Reloads from storage, so this form starts from what OK just saved.
        using (var f = new SettingsForm(Settings.Load()))
        {
            f.Show();
            f.Density.Value = 2m; f.Seconds.Value = 60m;
            ((System.Windows.Forms.Button)f.CancelButton).PerformClick();
        }
        s = Settings.Load();
        Assert.Equal(1.5f, s.DensityScale); Assert.Equal(12f, s.SceneSeconds);
    }
}
