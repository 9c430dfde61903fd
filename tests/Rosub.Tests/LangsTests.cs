/*
 * Checks how language codes are read: EnabledLanguages turns the configured list into two-letter
 * codes, and Langs maps codes between their forms.
 */
using Rosub.Core;
using Xunit;

namespace Rosub.Tests;

/// <summary>Language codes: the configured languages and the code rules the engine relies on.</summary>
public class LangsTests
{
    [Fact]
    public void EnabledLanguagesAreTwoLetterCodesInOrderWithoutDisabledOrRepeatedOnes()
    {
        var config = new PluginConfiguration
        {
            Languages =
            [
                new LanguageChoice { Code = "ron" },
                new LanguageChoice { Code = "ro" },
                new LanguageChoice { Code = " ORIG " },
                new LanguageChoice { Code = "fre", Enabled = false },
                new LanguageChoice { Code = "eng" },
                new LanguageChoice { Code = "xx-test" },
            ],
        };

        // "ron" and "ro" both become "ro", so the second is dropped; " ORIG " is trimmed and
        // lowercased; disabled "fre" is left out; unknown forms like "xx-test" are kept. A new
        // configuration enables only "ro".
        Assert.Equal(["ro", "orig", "en", "xx-test"], config.EnabledLanguages());
        Assert.Equal(["ro"], new PluginConfiguration().EnabledLanguages());
    }

    [Theory]
    [InlineData(" RO ", "ro")]
    [InlineData("ron", "ro")]
    [InlineData("rum", "ro")]
    [InlineData("fre", "fr")]
    [InlineData("pt-BR", "pt-br")]
    [InlineData("zzz", null)]
    [InlineData(" ", null)]
    [InlineData(null, null)]
    public void ToTwoReadsEveryFormOfACode(string? code, string? expected) => Assert.Equal(expected, Langs.ToTwo(code));

    [Fact]
    public void CodesSameAndOpenSubtitlesCodeFollowTheTwoLetterCode()
    {
        Assert.True(Langs.Same("rum", "ro"));
        // An unknown code does not match even itself.
        Assert.False(Langs.Same("zzz", "zzz"));
        Assert.False(Langs.Same(null, "ro"));
        Assert.Equal(["ro", "ron", "rum"], Langs.Codes("ro"));
        Assert.Equal(["zzz"], Langs.Codes("zzz"));
        // The region part is uppercased for OpenSubtitles, and "eng" becomes "en".
        Assert.Equal("pt-BR", Langs.OpenSubtitlesCode("pt-br"));
        Assert.Equal("en", Langs.OpenSubtitlesCode("eng"));
    }
}
