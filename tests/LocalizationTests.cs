/*
 * Checks that the English texts shipped beside the BA cover every message id. The ids are taken by
 * reflection from the public static fields of LocalizationStrings and looked up through the
 * model's localization provider.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System.Linq;
    using System.Reflection;
    using CommonIcpsKillerBa.Core.Localization.Data;
    using WixToolset.BootstrapperApplicationApi;
    using Xunit;

    public class LocalizationTests
    {
        [Fact]
        public void EveryMessageIdHasAnEnglishTextBesideTheBA()
        {
            var localization = new JoinedStages(LaunchAction.Install).Model.LocalizationProvider;
            // Each field is cast to string, so a field of any other type would throw
            // InvalidCastException here.
            var ids = typeof(LocalizationStrings).GetFields(BindingFlags.Public | BindingFlags.Static).Select(field => (string)field.GetValue(null)).ToList();

            // Without this, Assert.All would pass on an empty list if reflection found no fields.
            Assert.NotEmpty(ids);
            // A blank text, or a text equal to its own id, is counted as no text for that id.
            Assert.All(ids, id => Assert.False(string.IsNullOrWhiteSpace(localization.GetString(id)) || localization.GetString(id) == id, $"No text for {id}"));
            // This message is formatted with one argument, so its text must keep the {0}
            // placeholder.
            Assert.Contains("{0}", localization.GetString(LocalizationStrings.IDS_Msg_ICPS_Already_Installed));
        }
    }
}
