/*
 * Tests the plug-in's clock. By default it sits under the minimap's canvas and shows the time,
 * phase and day for a given net time. While it is shown, it pushes the HUD's status-effect bar
 * down by its own height. Opening the large map hides the clock and puts the bar back. Time is set
 * through ZNet.SetNetTime as day length times (day + fraction), and frames are run before anything
 * is read. The helpers ClockHud.PhaseIndex and ClockArt.IconAt are checked on boundary values, and
 * the language and anchor settings are changed mid-session to see the texts and the clock's parent
 * follow.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace HomesteadPack.Tests
{
    public class ClockTests
    {
        /// <summary>
        /// Finds the clock by its object name and gives null when it is not under that parent,
        /// which the anchor test relies on.
        /// </summary>
        private static Transform Clock(Transform parent) => parent.Find("HomesteadClock");
        /// <summary>
        /// The small map's parent is the minimap canvas built by the Minimap stub, so this is where
        /// the default anchor is expected to put the clock.
        /// </summary>
        private static Transform UnderMinimap => Clock(Minimap.instance.m_smallRoot.transform.parent);
        private static string Text(string name) => UnderMinimap.Find(name).GetComponent<TMP_Text>().text;

        private static void ShowAt(int day, double fraction)
        {
            // With the stub's 1200 s day, day 3 at 0.25 is 1200 × 3.25 = 3900 s; EnvMan reads that
            // back as day 3 (3900 / 1200) and fraction 300 / 1200 = 0.25, which is 06:00.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * (day + fraction));
            Frame.Run(2);
        }

        [Fact]
        public void TheClockShowsTheTimeAndMakesRoomForTheStatusEffectsUntilTheMapOpens() => Fresh.Run(() =>
        {
            Session.Start();
            Vector2 bar = Hud.instance.m_statusEffectListRoot.anchoredPosition;

            ShowAt(3, 0.25);
            Assert.True(UnderMinimap.gameObject.activeSelf);
            Assert.Equal("06:00", Text("Time"));
            Assert.Equal("Dawn", Text("Phase"));
            Assert.Equal("Day 3", Text("Day"));
            // The bar must drop by the clock's scaled height plus the gap: were the height 40, the
            // scale 1 and the gap 4, it would move down 44.
            float drop = HomesteadPlugin.ClockHeight.Value * HomesteadPlugin.ClockScale.Value + HomesteadPlugin.ClockStatusEffectGap.Value;
            Assert.Equal(bar.y - drop, Hud.instance.m_statusEffectListRoot.anchoredPosition.y, 3);

            // Opening the large map must hide the clock and give the bar back its own position.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Frame.Run(1);
            Assert.False(UnderMinimap.gameObject.activeSelf);
            Assert.Equal(bar.y, Hud.instance.m_statusEffectListRoot.anchoredPosition.y, 3);
        });

        /// <summary>
        /// Each pair is an hour and its expected phase index. Hours on both sides of a boundary,
        /// such as 4 → 1 and 5 → 2, or 20 → 7 and 21 → 1, pin where each phase begins, and 23 and 0
        /// both give 0.
        /// </summary>
        [Theory]
        [InlineData(0, 0)] [InlineData(22, 1)] [InlineData(23, 0)] [InlineData(1, 1)] [InlineData(4, 1)] [InlineData(5, 2)]
        [InlineData(7, 3)] [InlineData(10, 3)] [InlineData(11, 4)] [InlineData(14, 5)] [InlineData(17, 6)] [InlineData(19, 7)]
        [InlineData(20, 7)] [InlineData(21, 1)]
        public void PhaseIndexChangesAtEachBoundaryHour(int hour, int phase) => Assert.Equal(phase, ClockHud.PhaseIndex(hour));

        [Theory]
        // noon alone; the sun fades into the moon at 19.5h and back at 5h; night shows day 9's moon
        [InlineData(12f, 9, 2, 2, 0f)]
        [InlineData(19.5f, 9, 4, 6, 0.5f)]
        [InlineData(5f, 9, 6, 0, 0.5f)]
        [InlineData(2f, 9, 6, 6, 0f)]
        [InlineData(11.2f, 9, 1, 2, 0.84375f)]
        // around midnight the moon of day - 1 blends into today's
        [InlineData(0.2f, 9, 5, 6, 0.84375f)]
        [InlineData(23.8f, 8, 5, 6, 0.15625f)]
        public void IconAtBlendsAcrossSegmentStartsAndMidnight(float hour, int day, int a, int b, float t)
        {
            // a and b are the two icon indices and t the blend value between them, compared to
            // three decimals.
            ClockArt.IconAt(hour, day, out int ia, out int ib, out float it);
            Assert.Equal((a, b), (ia, ib));
            Assert.Equal(t, it, 3);
        }

        [Fact]
        public void LanguageAutoFollowsTheGameWhileUkrainianAndEnglishAreFixed() => Fresh.Run(() =>
        {
            Session.Start();
            ShowAt(3, 0.25);
            // The texts are rewritten when the minute changes, so each step moves the time on.
            Localization.instance.SetLanguage("Ukrainian");
            // ClockLanguage is still unchanged here, so the texts must follow the game's
            // Ukrainian.
            ShowAt(4, 0.26);
            Assert.Equal(("Світанок", "День 4"), (Text("Phase"), Text("Day")));

            // A fixed English setting wins over the game's Ukrainian.
            HomesteadPlugin.ClockLanguage.Value = "English";
            ShowAt(5, 0.27);
            Assert.Equal(("Dawn", "Day 5"), (Text("Phase"), Text("Day")));

            Localization.instance.SetLanguage("English");
            // A fixed Ukrainian setting wins over the game's English.
            HomesteadPlugin.ClockLanguage.Value = "Ukrainian";
            ShowAt(6, 0.28);
            Assert.Equal(("Світанок", "День 6"), (Text("Phase"), Text("Day")));
        });

        [Fact]
        public void AnAnchorChangeRebuildsTheClockUnderTheHudRoot() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            ShowAt(3, 0.5);
            // Changing the anchor must move the clock from the minimap canvas to the HUD root,
            // which the following frames give it time to do.
            HomesteadPlugin.ClockAnchor.Value = "ScreenTopRight";
            Frame.Run(3);

            Assert.Null(UnderMinimap);
            var clock = (RectTransform)Clock(Hud.instance.m_rootObject.transform);
            // Fraction 0.5 of the day shows as 12:00 in the rebuilt clock.
            Assert.Equal("12:00", clock.Find("Time").GetComponent<TMP_Text>().text);
            Assert.Equal(new Vector2(1f, 1f), clock.pivot);
            Assert.Equal(new Vector2(-8f, -12f), clock.anchoredPosition);
            // The rebuild must be logged exactly once.
            Assert.Equal(1, s.Count("Clock built under 'hudroot' (anchor: ScreenTopRight"));
        });
    }
}
