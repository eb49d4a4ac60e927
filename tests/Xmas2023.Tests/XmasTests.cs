/*
 * Runs the Xmas game for real through Game.Run and checks its screen, music, keys and focus
 * handling. WatchedXmas calls a per-test callback after each draw and ends the game once its time
 * limit passes. Run can first cover the desktop with one-coloured xlogo window for Xmas to
 * capture, keeps each finished game alive, and stops its music afterwards. Tests read the back
 * buffer and MediaPlayer, and drive keys and focus with xdotool. They share MediaPlayer, the
 * display and the Finished list, so parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Xmas2023.Tests
{
    // The real Xmas through Game.Run; EachFrame sees every drawn frame before it is presented.
    internal class WatchedXmas : Xmas
    {
        /// <summary>
        /// The default does nothing; each test sets its own before Run.
        /// </summary>
        public Action<WatchedXmas> EachFrame = game => { };
        /// <summary>
        /// The clock starts when the game is constructed, so the limit also counts Run's wait for
        /// xlogo.
        /// </summary>
        public TimeSpan Limit = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Run asserts this is false, so hitting the limit fails the test.
        /// </summary>
        public bool TimedOut;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public TimeSpan Elapsed => _clock.Elapsed;

        /// <summary>
        /// Rows are stored one after another, so pixel (x, y) is at y * width + x.
        /// </summary>
        public Color[] Screen()
        {
            var pixels = new Color[GraphicsDevice.PresentationParameters.BackBufferWidth * GraphicsDevice.PresentationParameters.BackBufferHeight];
            GraphicsDevice.GetBackBufferData(pixels);
            return pixels;
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            EachFrame(this);
            // The limit is checked only on drawn frames, after the callback has had its turn.
            if (Elapsed > Limit)
            {
                TimedOut = true;
                Exit();
            }
        }
    }

    public class XmasTests
    {
        /// <summary>
        /// Matches xlogo's -bg and -fg #3366aa, so a capture of the covered desktop shows this
        /// exact colour.
        /// </summary>
        private static readonly Color Desktop = new Color(0x33, 0x66, 0xaa);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern void SDL_HideWindow(IntPtr window);

        // MonoGame deletes a disposed Game's GL context at the next Game's first frame, after SDL has closed
        // its display, which crashes Mesa; so each finished game is kept, its window hidden and its song stopped.
        private static readonly List<Xmas> Finished = new List<Xmas>();

        // coverDesktop: first a window of one colour over the whole desktop, which is what Xmas captures
        private static void Run(WatchedXmas game, bool coverDesktop = false)
        {
            // logo stays null without coverDesktop, which the null-conditional Kill in finally
            // relies on.
            var logo = coverDesktop ? Process.Start("xlogo", "-bg #3366aa -fg #3366aa -geometry 4000x4000+0+0") : null;
            try
            {
                // --sync blocks until a visible xlogo window exists, so Xmas cannot capture before
                // it appears; the printed window id is redirected away from test output.
                if (coverDesktop)
                    Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --class xlogo") { RedirectStandardOutput = true }).WaitForExit();
                // Added before Run, so a game that throws is kept as well.
                Finished.Add(game);
                game.Run();
                SDL_HideWindow(game.Window.Handle);
                // Stopping here keeps this game's song from still playing during the next test.
                MediaPlayer.Stop();
            }
            finally
            {
                // Killed even when the game throws; the timeout assert follows, so xlogo is gone
                // before a failure.
                logo?.Kill();
            }
            Assert.False(game.TimedOut, "the program was still running at the time limit");
        }

        [Fact]
        public void StartShowsTheCapturedDesktop()
        {
            Color[] first = null;
            Run(new WatchedXmas { EachFrame = g => { first = g.Screen(); g.Exit(); } }, coverDesktop: true);

            // On a 1920x1080 buffer more than 1036800 pixels must be exactly Desktop.
            Assert.True(first.Count(c => c == Desktop) > first.Length / 2, "the first frame does not show the desktop's colour");
        }

        [Fact]
        public void MusicPlaysWinterWonderlandOnRepeat()
        {
            string song = null;
            MediaState state = MediaState.Stopped;
            var game = new WatchedXmas();
            game.EachFrame = g =>
            {
                // Elapsed counts from construction, so passing the song's length plus a second
                // means it has had time to end; Playing after that shows it started again.
                if (MediaPlayer.Queue.ActiveSong != null && g.Elapsed > MediaPlayer.Queue.ActiveSong.Duration + TimeSpan.FromSeconds(1))
                {
                    song = MediaPlayer.Queue.ActiveSong.Name;
                    state = MediaPlayer.State;
                    g.Exit();
                }
            };
            Run(game);

            Assert.Equal("WinterWonderland", song);
            Assert.Equal(MediaState.Playing, state);
        }

        [Fact]
        public void EscapeExits()
        {
            var game = new WatchedXmas { Limit = TimeSpan.FromSeconds(10) };
            Process escape = null;
            // ??= starts the key press on the first frame only; the test passes if the game exits
            // on its own before the 10 s limit.
            game.EachFrame = g => escape ??= Process.Start("sh", "-c \"xdotool keydown Escape; sleep 0.2; xdotool keyup Escape\"");
            Run(game);
        }

        [Fact]
        public void DesktopMeltsIntoSnowThatPilesUpRevealingTheGreeting()
        {
            Color[] last = null;
            int width = 0, height = 0, frames = 0;
            // Without a fixed time step frames are not held back to a set rate, so the frame count
            // is reached sooner.
            var game = new WatchedXmas { IsFixedTimeStep = false, Limit = TimeSpan.FromMinutes(5) };
            game.EachFrame = g =>
            {
                // Read every frame so the size is known to the asserts after Run; at 1920x1080 the
                // game exits on frame 480 * 270 + 2160 = 131760.
                width = g.GraphicsDevice.PresentationParameters.BackBufferWidth;
                height = g.GraphicsDevice.PresentationParameters.BackBufferHeight;
                // every 4x4 cell is picked, one a frame, then falls at 0.55 pixels a frame or faster
                if (++frames == width / 4 * (height / 4) + 2 * height)
                {
                    last = g.Screen();
                    g.Exit();
                }
            };
            Run(game, coverDesktop: true);

            Assert.DoesNotContain(Desktop, last);
            // each cell adds a tenth of a cell to its column's pile
            int pileTop = height - height / 10 - 1;
            // At height 1080 pileTop is 1080 - 108 - 1 = 971, so rows 0 to 970 must hold no white.
            Assert.DoesNotContain(Color.White, last.Take(pileTop * width));
            for (int x = 0; x < width; x += 4)
                Assert.Contains(Color.White, Enumerable.Range(pileTop, height - pileTop).Select(y => last[y * width + x]));
            // The centre pixel must be clearly red, its R more than twice G and B.
            var greeting = last[height / 2 * width + width / 2];
            Assert.True(greeting.R > 2 * greeting.G && greeting.R > 2 * greeting.B, $"the greeting does not show: {greeting}");
        }

        [Fact]
        public void RegainingFocusRestoresFullScreen()
        {
            var game = new WatchedXmas();
            var graphics = (GraphicsDeviceManager)game.Services.GetService<IGraphicsDeviceService>();
            int toggles = 0, step = 0, frames = 0;
            // Counts device setting preparations; after the reset below, regaining focus must
            // cause exactly two.
            graphics.PreparingDeviceSettings += (sender, e) => toggles++;
            game.EachFrame = g =>
            {
                // the covering xlogo takes the focus, asked again while the start's own focus events take it back
                if (step == 0 && g.IsActive && ++frames % 30 == 0)
                    Process.Start("xdotool", "search --onlyvisible --class xlogo windowfocus");
                else if (step == 0 && !g.IsActive && frames >= 30)
                {
                    toggles = 0;
                    // Focuses this process's own window, found by its pid.
                    Process.Start("sh", $"-c \"xdotool windowfocus $(xdotool search --onlyvisible --pid {Environment.ProcessId})\"");
                    // Step 1 waits until the game is active again, then steps 2 to 30 let 28 more
                    // frames pass before exiting.
                    step = 1;
                }
                else if (step == 1 && g.IsActive)
                    step = 2;
                else if (step >= 2 && ++step == 30)
                    g.Exit();
            };
            Run(game, coverDesktop: true);

            var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            Assert.Equal(2, toggles);
            Assert.True(graphics.IsFullScreen);
            // The window's client area must match the current display mode's size.
            Assert.Equal((display.Width, display.Height), (game.Window.ClientBounds.Width, game.Window.ClientBounds.Height));
        }
    }
}
