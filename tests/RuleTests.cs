/*
 * Checks which portal files the tool treats as an old configuration, and which actions it carries
 * into TreeTransformation.xml. Each test reshapes the stub portal files before calling Run, then
 * reads Log or Result.
 */
using System.IO;
using Xunit;

namespace MyCommunityConfiguratorUpdateTool.Tests
{
    public class RuleTests : StandIn
    {
        [Fact]
        public void ChoosesTheOldConfiguration()
        {
            // A second old language file, _fi, sits beside _en, and the log shows _en is the one
            // converted.
            File.WriteAllText(Portal("TreeTransformation_fi.xml"), "<TreeTransformation />");

            Run();

            Assert.Contains("Conversion of TreeTransformation_en.xml started", Log());

            // TreeTransformation.xml now exists beside the old files.
            Run();

            // Once TreeTransformation.xml exists, the old files are ignored and no conversion line
            // appears.
            Assert.Contains("No conversion is needed.", Log());
            Assert.DoesNotContain("Conversion of", Log());

            File.Delete(Portal("TreeTransformation.xml"));
            File.Delete(Portal("TreeTransformation_fi.xml"));
            // Neither a _backup suffix nor an empty suffix counts as an old language file, so with
            // only these files the run converts nothing.
            File.Move(Portal("TreeTransformation_en.xml"), Portal("TreeTransformation_backup.xml"));
            File.WriteAllText(Portal("TreeTransformation_.xml"), "<TreeTransformation />");

            Run();

            Assert.Contains("No conversion is needed.", Log());
            Assert.False(File.Exists(Portal("TreeTransformation.xml")));
        }

        [Fact]
        public void ConvertsThroughTheSatelliteOnlyMatchingNames()
        {
            // Only the _fi file remains, so its actions steer the conversion.
            File.Delete(Portal("TreeTransformation_en.xml"));
            File.WriteAllText(Portal("TreeTransformation_fi.xml"),
                @"<TreeTransformation>
                    <Action Type=""Visibility"" Path="""" DenyRoles=""Guests"" />
                    <Action Type=""Rename"" Path=""Agent\TaskList"" Name=""Tehtävälista"" />
                    <Action Type=""Rename"" Path=""Reporting"" Name=""Reports"" />
                  </TreeTransformation>");

            Run();

            string result = Result();
            // The _fi rename of Agent\TaskList to Tehtävälista supplies the path for the
            // $TaskScheduler$ action, where the _en stub gives Agent\Task list.
            Assert.Contains(@"<Action Type=""Rename"" Path=""Agent\Tehtävälista"" Name=""$TaskScheduler$"" />", result);
            // The Reporting rename yields no $Reports$ action, and the file's own root Visibility
            // action keeps the default root AllowRoles="*" action out.
            Assert.DoesNotContain("$Reports$", result);
            Assert.DoesNotContain(@"Path="""" AllowRoles=""*""", result);
        }

        [Fact]
        public void UpdateCopiesOnlyFilteredMissingActions()
        {
            // The only configuration left holds a DiaryEntries Visibility action limited to
            // Administrators.
            File.Delete(Portal("TreeTransformation_en.xml"));
            File.WriteAllText(Portal("TreeTransformation.xml"),
                @"<TreeTransformation><Action Type=""Visibility"" Path=""$DiaryEntries$"" AllowRoles=""Administrators"" /></TreeTransformation>");

            Run();
            string first = Result();
            Run();

            // A second run changes nothing, no Archive action is copied in, and DiaryEntries keeps
            // its single existing action instead of gaining the AllowRoles="*" one that the job
            // tests expect.
            Assert.Equal(first, Result());
            Assert.DoesNotContain(@"Path=""Archive""", first);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(first, @"Path=""\$DiaryEntries\$"""));
        }

        [Fact]
        public void LogsAMissingDefaultConfiguration()
        {
            // With _TreeTransformation.xml deleted from the portal, the run logs that file's name.
            File.Delete(Portal("_TreeTransformation.xml"));

            Run();

            Assert.Contains("_TreeTransformation.xml", Log());
        }
    }
}
