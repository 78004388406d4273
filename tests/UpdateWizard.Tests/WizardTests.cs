/*
 * Drives UpdateWizardForm by clicking its own buttons and reads its private controls through
 * reflection. WizardLang.En is static and shared, so each test first sets the starting language to
 * Russian.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>The wizard window, driven through its own buttons.</summary>
public class WizardTests
{
    static T Field<T>(UpdateWizardForm form, string name)
    {
        // GetField returns null for an unknown name, so renaming a form field breaks these tests
        // at run time with a NullReferenceException.
        return (T)typeof(UpdateWizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void WizardReviewsAndInstallsALocalPackage()
    {
        WizardLang.En = false;
        string target = Pkg.Target();
        using (var form = new UpdateWizardForm(Pkg.Package(Pkg.Manifest())))
        {
            form.Show();
            Field<TextBox>(form, "targetBox").Text = target;
            Button next = Field<Button>(form, "nextBtn");

            // The package path was passed to the constructor, so the first Next goes from the
            // source page straight to the review.
            next.PerformClick();
            string review = Field<TextBox>(form, "reviewBox").Text;
            Assert.Contains("9.2  (min: 9.1)", review);
            Assert.Contains("Новое ядро", review);
            // "7 B" is the byte size of "extras\n".
            Assert.Contains("  + src/extras.py  (7 B)", review);
            Assert.Contains("  - src/legacy.py  [delete]", review);

            // Cancel, clicked while the install pumps messages, must not close the window mid-install.
            Button cancel = Field<Button>(form, "cancelBtn");
            // BeginInvoke only queues the Cancel click. It runs when the install, started by the
            // next Next, pumps messages, so the click lands in the middle of the install.
            form.BeginInvoke((MethodInvoker)(() => cancel.PerformClick()));
            next.PerformClick();
            // Page index 3 is the last of the four steps, so the install finished and the window
            // stayed open.
            Assert.Equal(3, Field<int>(form, "pageIdx"));
            Assert.True(form.Visible);
            Assert.Equal("9.2\n", File.ReadAllText(Path.Combine(target, "version.txt")));
            Assert.False(File.Exists(Path.Combine(target, "src", "legacy.py")));
        }
    }

    [Fact]
    public void LanguageButtonSwitchesWindowAndPageTexts()
    {
        WizardLang.En = false;
        // An empty package path still opens the wizard on step 1.
        using (var form = new UpdateWizardForm(""))
        {
            form.Show();
            Button lang = Field<Button>(form, "langBtn");
            Label step = Field<Label>(form, "stepLbl");

            // The first click switches every text to English, and the second click switches back
            // to Russian.
            lang.PerformClick();
            Assert.Equal("Android Helper · Update Wizard (.update)", form.Text);
            Assert.Equal("Step 1 of 4 · Update Source (.update)", step.Text);
            Assert.Equal("Next →", Field<Button>(form, "nextBtn").Text);

            lang.PerformClick();
            Assert.Equal("Шаг 1 из 4 · Источник обновления (.update)", step.Text);
        }
    }
}
