/*
 * A headless player is started with its output going to a StringWriter and driven by text
 * commands: it runs five frames, dumps the whole scene and one named object, answers an unknown
 * command, then quits.
 */
using System.IO;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace NorsaVia.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void StartRunsFramesDumpsTheSceneAndQuits()
        {
            var output = new StringWriter();
            var player = new UnityPlayer.Player(output);
            player.Start();

            Assert.Equal("", player.Run("frames 5"));
            Assert.Equal(5, Time.frameCount);
            string scene = player.Run("dump");
            Assert.NotEqual("", scene);
            Assert.DoesNotContain("dump failed", scene);
            Assert.StartsWith("Main Camera", player.Run("dump Main Camera"));
            // An unknown command returns a line naming it instead of throwing.
            Assert.Equal("unknown command: fly" + System.Environment.NewLine, player.Run("fly"));

            player.Run("quit");
            Assert.True(player.HasQuit);
        }
    }
}
