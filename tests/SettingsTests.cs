/*
 * Saves Settings into the scratch home and loads it back, field by field, and checks which strings
 * ValidToken accepts.
 */
using System;
using System.IO;
using Xunit;

namespace Pelnenex.Tests
{
    public class SettingsTests
    {
        static SettingsTests() { Env.Init(); }

        [Fact]
        public void SavedSettingsLoadAgain()
        {
            var s = new Settings { Token = "pnx_0123456789abcdef==", TrayHintShown = true, KeepAwake = false };
            s.Save();
            var back = Settings.Load();
            Assert.Equal(s.Token, back.Token);
            Assert.True(back.TrayHintShown);
            Assert.False(back.KeepAwake);
            // DataDir under Env.Home shows that Save wrote to the scratch home.
            Assert.StartsWith(Env.Home, App.DataDir);
        }

        /// <summary>
        /// Accepted: letters, digits, "-._~+/" and trailing "=". Rejected: null, "short", a space
        /// and anything after "=".
        /// </summary>
        [Theory]
        [InlineData("pnx_0123456789abcdef", true)]
        [InlineData("a-b.c_d~e+f/g0123456789==", true)]
        [InlineData(null, false)]
        [InlineData("short", false)]
        [InlineData("pnx_0123456789 abcdef", false)]
        [InlineData("pnx_0123456789abcdef=x", false)]
        public void ValidTokenTakesOnlyBearerTokens(string token, bool valid)
        {
            Assert.Equal(valid, Settings.ValidToken(token));
        }
    }
}
