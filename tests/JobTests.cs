/*
 * Runs the built tool on a fresh copy of the stub DNA folder and checks the TreeTransformation.xml
 * it writes and the TreeUpdate.log it leaves. Each test first changes files in the portal folder,
 * then calls Run, and only afterwards reads Result or Log, since both read files that the run has
 * just written.
 */
using System.IO;
using Xunit;

namespace MyCommunityConfiguratorUpdateTool.Tests
{
    public class JobTests : StandIn
    {
        [Fact]
        public void ConvertsOldConfiguration()
        {
            // With the stub files untouched, the run builds a new TreeTransformation.xml from the
            // old language file.
            Run();

            string result = Result();
            Assert.Contains(@"<Action Type=""Rename"" Path=""Agent\Task list"" Name=""$TaskScheduler$"" />", result);
            Assert.Contains(@"<Action Type=""Rename"" Path=""Reports"" Name=""$Reports$"" />", result);
            Assert.Contains(@"<Action Type=""Visibility"" Path="""" AllowRoles=""*"" />", result);
            // The old TreeTransformation_en.xml is left in place after the conversion.
            Assert.True(File.Exists(Portal("TreeTransformation_en.xml")));
        }

        [Fact]
        public void UpdatesExistingConfiguration()
        {
            // With the _en file gone, the TreeTransformation.xml written here is the only
            // configuration, so the run updates it.
            File.Delete(Portal("TreeTransformation_en.xml"));
            File.WriteAllText(Portal("TreeTransformation.xml"),
                @"<TreeTransformation><Action Type=""Rename"" Path=""Agent\TehtГ¤vГ¤lista"" Name=""$TaskScheduler$"" /></TreeTransformation>");

            Run();

            string result = Result();
            // The existing action survives the run, and the actions asserted below are added
            // beside it.
            Assert.Contains(@"<Action Type=""Rename"" Path=""Agent\Tehtävälista"" Name=""$TaskScheduler$"" />", result);
            Assert.Contains(@"<Action Type=""Visibility"" Path=""$DiaryEntries$"" AllowRoles=""*"" />", result);
            Assert.Contains(@"<Action Type=""Rename"" Path=""Diagnostics\Log"" Name=""$EventLog$"" />", result);
            Assert.Contains(@"<Action Type=""Visibility"" Path=""$AdministrativeTools$\Substitutes"" AllowRoles=""Managers"" />", result);
            Assert.Contains(@"<Action Type=""MoveTo"" Path=""Substitutes"" MoveTo=""$AdministrativeTools$\$Substitutes$"" />", result);
            Assert.Contains(@"<Action Type=""Rename"" Path=""Configuration\Server"" Name=""$ServerConfigurator$"" />", result);
            // The success message must be the very last log line, ending in a newline.
            Assert.EndsWith("TreeTransformation.xml successfully updated." + System.Environment.NewLine, Log());
        }

        [Fact]
        public void LogsEachRunAfresh()
        {
            // With the file renamed to _sv, the run looks under the sv data folder, logs that path
            // as not found, and writes no configuration.
            File.Move(Portal("TreeTransformation_en.xml"), Portal("TreeTransformation_sv.xml"));

            Run();

            Assert.Contains(@"\IA\DNAdata\shared\sv\", Log());
            Assert.Contains("not found!", Log());
            Assert.False(File.Exists(Portal("TreeTransformation.xml")));

            File.Delete(Portal("TreeTransformation_sv.xml"));

            Run();

            // The earlier "not found!" is gone after the second run, so each run replaces the log
            // rather than appending to it.
            Assert.Contains("No conversion is needed.", Log());
            Assert.DoesNotContain("not found!", Log());
        }
    }
}
