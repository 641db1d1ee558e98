/*
 * Drives the settings panel with simulated clicks, typing and Escape. It checks that the panel
 * opens from chat, blocks game input and frees the cursor, and commits or discards its draft. It
 * also closes on a scene change or when the player goes, keeps turnip and Christmas exclusive,
 * clamps committed values and shares command names with other mods. Each helper runs one frame so
 * the panel has responded before the next assertion.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class PanelTests : World
    {
        /// <summary>
        /// Clicks the panel point (x, y): the panel is centred on the 1920x1080 screen, unscaled.
        /// </summary>
        void Click(float x, float y)
        {
            // On 1920x1080, a centred panel offset by 640, 240 measures 640 by 600; panel point
            // (300, 170) becomes screen point (940, 410).
            Engine.Click(new Vector2(x + 640f, y + 240f));
            Host.Wait(1f / 60f);
        }

        void Type(string line)
        {
            Engine.Type(line);
            Host.Wait(1f / 60f);
        }

        void Escape()
        {
            Engine.PressKey(KeyCode.Escape);
            Host.Wait(1f / 60f);
        }

        static bool Open => Panel.Instance.IsOpen;

        [Fact]
        public void Panel_OpensFromChatBlocksTheGameAndAppliesItsDraft()
        {
            Load();
            var garland = Host.Place(new Vector3(0f, 0f, 4f));
            Host.Wait(0.6f);
            Assert.Equal(9, Skin.Count);
            Type("/fey");
            Assert.True(Open);
            // Opening from chat must hide the chat window and stop the player taking input.
            Assert.False(Chat.instance.m_visible);
            Assert.False(Host.Player.TakeInput());
            // The cursor is checked one frame later, after the panel has run.
            Host.Wait(1f / 60f);
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Assert.True(ZCursor.Visible);
            // The longer command is also taken without leaving chat visible.
            Type("/feylightbloom");
            Assert.False(Chat.instance.m_visible);

            Click(300f, 170f);                       // mode selector: Moonbreath
            Click(320f, 416f);                       // middle of the Reach track
            Click(108f, 460f);                       // Individual bulbs box
            Click(450f, 488f);                       // Christmas Theme label
            // Clicks change only the draft; the config still holds mode 0 until Apply.
            Assert.Equal(0, Plugin.Mode.Value);
            Click(496f, 534f);                       // Apply
            Assert.False(Open);
            Assert.Equal(1, Plugin.Mode.Value);
            // The middle of the Reach track gives 4.5, which Apply writes to the config file and
            // which then reaches the lamp range.
            Assert.Equal(4.5f, Plugin.Reach.Value);
            Assert.True(Plugin.IndividualBulbs.Value && Plugin.ChristmasTheme.Value);
            Assert.Contains("Reach = 4.5", File.ReadAllText(Path.Combine(Folder, "teldalio.feylightbloom.cfg")));
            Host.Wait(0.6f);
            // Individual bulbs together with the Christmas theme give the split Yule mesh.
            Assert.Equal("FeylightBloom_Yule_Split", MeshName(garland));
            Assert.Equal(4.5f, Lamp(garland).range);

            // Cancel, the close button and Escape leave every setting as it was.
            foreach (var close in new System.Action[] { () => Click(320f, 534f), () => Click(588f, 112f), Escape })
            {
                // Each pass waits a frame, reopens the panel, changes the mode in the draft and
                // closes without applying, so mode must remain 1.
                Host.Wait(1f / 60f);
                Type("/fey");
                Assert.True(Open);
                Click(300f, 170f);
                close();
                Assert.False(Open);
                Assert.Equal(1, Plugin.Mode.Value);
            }
            // Closing with Escape must not also open the game menu.
            Assert.False(Menu.IsVisible());

            Host.Wait(1f / 60f);
            Type("/fey");
            // Vanilla resets everything: Active off, glow 1, illumination 2, reach 4, mode 0 and
            // every option cleared. The garland then returns to its native mesh.
            Click(144f, 534f);                       // Vanilla
            Assert.False(Plugin.Active.Value);
            Assert.Equal((1f, 2f, 4f, 0), (Plugin.Glow.Value, Plugin.Illumination.Value, Plugin.Reach.Value, Plugin.Mode.Value));
            Assert.False(Plugin.IndividualBulbs.Value || Plugin.TurnipBulbs.Value || Plugin.ChristmasTheme.Value);
            Host.Wait(0.6f);
            Assert.Equal("ThistleGarland", MeshName(garland));
        }

        [Fact]
        public void Panel_KeepsInputBlockedForTheFrameAfterItCloses()
        {
            Load();
            Type("/fey");
            // Text typed while the panel is open must not reach chat.
            Type("hello");
            Assert.DoesNotContain("Player: hello", Log);
            Escape();
            Assert.False(Open);
            // In the frame Escape closes the panel, the player stays blocked and a second Escape
            // opens no menu. One frame later, input and the locked cursor return.
            Assert.False(Host.Player.TakeInput());
            Escape();
            Assert.False(Menu.IsVisible());
            Host.Wait(1f / 60f);
            Assert.True(Host.Player.TakeInput());
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
        }

        [Fact]
        public void Panel_ClosesOnASceneChangeOrWhenThePlayerGoes()
        {
            Load();
            Type("/fey");
            // Loading a scene must close the panel at once, without waiting a frame.
            UnityEngine.SceneManagement.SceneManager.LoadScene("other");
            Assert.False(Open);
            Type("/fey");
            // Losing the player closes the panel within one frame.
            Object.Destroy(Host.Player.gameObject);
            Host.Wait(1f / 60f);
            Assert.False(Open);
        }

        [Fact]
        public void Panel_TurnipAndChristmasExcludeEachOther()
        {
            Load();
            Type("/fey");
            // Ticking turnip, then Christmas, then the turnip label leaves turnip on and Christmas
            // off, because the latest pick clears the other.
            Click(108f, 488f);                       // turnip box
            Click(340f, 488f);                       // Christmas box
            Click(200f, 488f);                       // turnip label
            Click(496f, 534f);                       // Apply
            Assert.True(Plugin.TurnipBulbs.Value);
            Assert.False(Plugin.ChristmasTheme.Value);
        }

        [Fact]
        public void Commit_ClampsToTheDeclaredRanges()
        {
            Load();
            // Glow 5 drops to 4, NaN illumination goes to its low bound 0, reach 0.5 rises to 1
            // and mode 7 drops to 4.
            Plugin.Commit(true, 5f, float.NaN, 0.5f, 7);
            Assert.Equal((4f, 0f, 1f, 4), (Plugin.Glow.Value, Plugin.Illumination.Value, Plugin.Reach.Value, Plugin.Mode.Value));
        }

        [Fact]
        public void Commands_LeaveNamesThatOthersHold()
        {
            // When another mod already holds "fey", Load must announce the longer name and leave
            // the other command in place, and unloading must remove only its own.
            var other = new Terminal.ConsoleCommand("fey", "another mod", args => { });
            Load();
            Assert.Contains("Controls: /feylightbloom", Log);
            Assert.Same(other, Commands["fey"]);
            Type("/feylightbloom");
            Assert.True(Open);
            Object.Destroy(Host.Loader);
            Assert.Same(other, Commands["fey"]);
            Assert.DoesNotContain("feylightbloom", Commands.Keys);

            // With both names taken, no controls are registered and both foreign commands stay.
            var longer = new Terminal.ConsoleCommand("feylightbloom", "another mod", args => { });
            Load();
            Assert.Contains("Both command names are occupied; controls unavailable", Log);
            Assert.Same(other, Commands["fey"]);
            Assert.Same(longer, Commands["feylightbloom"]);
        }
    }
}
