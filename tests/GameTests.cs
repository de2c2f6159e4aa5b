/*
 * Starts a test game client through Game.Start and checks the renderer choice, the game limit and
 * the arguments passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace JalviRen.Tests
{
    public class GameTests
    {
        [Fact]
        public void PlayStartsTheChosenExeWithTheHandshakeUpToMaxGames()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                cfg.MaxGames = 1;
                Directory.CreateDirectory(cfg.ClientDir);
                // Only the DirectX exe is installed, so the OpenGL start (false) must fail and the
                // DirectX one succeed.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"), Path.Combine(cfg.ClientDir, cfg.GameExeDx));
                var installed = new InstallResult { Release = 4, Manifest = new ReleaseManifest { Release = 4, Seal = "s4" } };
                string started = Path.Combine(cfg.ClientDir, "started.txt");
                try
                {
                    Assert.False(Game.Start(cfg, installed, false, out string message));
                    Assert.StartsWith("The game could not be started", message);

                    Assert.True(Game.Start(cfg, installed, true, out message));
                    // With MaxGames at 1 and the first game still running, a second start is
                    // refused.
                    Assert.False(Game.Start(cfg, installed, true, out message));
                    Assert.StartsWith("At most 1 games", message);

                    // Waits up to 100 × 100 ms = 10 s for the client to write started.txt. It
                    // should hold one line: the exe name, the arguments (token and content seed)
                    // and the working folder, split by |.
                    for (int i = 0; i < 100 && !File.Exists(started); i++)
                        Thread.Sleep(100);
                    Assert.Equal(new[] { cfg.GameExeDx + "|" + LaunchToken.For(4) + " " + LaunchToken.ContentSeed(installed.Manifest) + "|" + cfg.ClientDir },
                        File.ReadAllLines(started));
                }
                finally
                {
                    // Running games are killed and awaited so the exe and folder are released and
                    // no game outlives the test.
                    foreach (Process game in Game.Running)
                    {
                        game.Kill();
                        game.WaitForExit();
                    }
                }
            }
        }
    }
}
