/*
 * Turns a screenshot of the primary display into falling snow. The screen is captured before the
 * first frame and shown full screen. Each update detaches one random block of the screenshot,
 * clears it to transparent and lets it fall. Landed blocks raise a pile per column, which is
 * painted white into the screenshot buffer. That byte buffer is edited by SetPixel and uploaded to
 * the background texture on every update. Draw layers the centered logo, the background with its
 * holes, a faint copy of the logo and the falling blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Xmas2023
{
    /// <summary>
    /// One scale-sized block of the screenshot: X and Y keep its original grid corner for clearing
    /// and column lookup, while Position moves only downward.
    /// </summary>
    internal class FallingPixel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Velocity { get; set; }

        public FallingPixel(int x, int y, int speed)
        {
            X = x;
            Y = y;
            Position = new Vector2(x, y);
            // Speed 0 to 9 gives 1.0 down to 0.55 pixels per update; speed 4 gives 1 - 4/20 = 0.8.
            Velocity = new Vector2(0, 1.0f - (float)speed / 20);
        }

        public void Update()
        {
            Position += Velocity;
        }
    }

    public class Xmas : Game
    {
        private GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;
        /// <summary>
        /// Edge length in screen pixels of each block; the grid, the column piles and every
        /// SetPixel write use it.
        /// </summary>
        private int _scale = 4;

        private Texture2D _background;
        private Texture2D _textureXmas;
        private Texture2D _textureWhite;
        /// <summary>
        /// Screenshot as RGBA bytes, four per pixel, row by row; SetPixel edits it and Update
        /// uploads it.
        /// </summary>
        private byte[] _rawTexture;
        /// <summary>
        /// _pixels holds blocks still in the screenshot; _fallingPixels holds those in flight,
        /// capped at 800 in Update.
        /// </summary>
        private List<FallingPixel> _fallingPixels = new List<FallingPixel>();
        private List<FallingPixel> _pixels = new List<FallingPixel>();

        private int _screenWidth;
        private int _screenHeight;

        private bool wasFocused;

        /// <summary>
        /// Pile height per block column, in blocks; each landing adds 0.1, so ten landings raise a
        /// column by one block.
        /// </summary>
        private float[] _baseLine;
        private Random _random = new Random();

        private Song song;

        public Xmas()
        {
            _graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            IsMouseVisible = true;

            // ApplyChanges creates the device here so its adapter's current display mode can be
            // read below.
            if (GraphicsDevice == null)
            {
                _graphics.ApplyChanges();
            }

            _graphics.IsFullScreen = true;
            _graphics.PreferredBackBufferWidth = GraphicsDevice.Adapter.CurrentDisplayMode.Width;
            _graphics.PreferredBackBufferHeight = GraphicsDevice.Adapter.CurrentDisplayMode.Height;

            _graphics.ApplyChanges();
        }

        protected override void Initialize()
        {
            // Captured in Initialize, before any frame is drawn, so the image is the screen as it
            // was at startup.
            Bitmap screenshot = new Bitmap(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
            using (Graphics gfx = Graphics.FromImage(screenshot))
            {
                gfx.CopyFromScreen(0, 0, 0, 0, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size);
            }

            _screenWidth = _graphics.PreferredBackBufferWidth;
            _screenHeight = _graphics.PreferredBackBufferHeight;

            _background = new Texture2D(GraphicsDevice, _screenWidth, _screenHeight);

            _textureWhite = new Texture2D(GraphicsDevice, 1, 1);
            _textureWhite.SetData(new[] { int.MaxValue });

            _baseLine = new float[_screenWidth / _scale];

            GetTexture2DFromBitmap(screenshot);

            // One FallingPixel per whole block; with width 1920 and scale 4 that gives 480
            // columns, and leftover edge pixels get no block.
            for (int i = 0; i < _screenWidth / _scale; i++)
            {
                for (int j = 0; j < _screenHeight / _scale; j++)
                {
                    _pixels.Add(new FallingPixel(i * _scale, j * _scale, _random.Next(10)));
                }
            }

            base.Initialize();
        }

        /// <summary>
        /// Swaps the first and third byte of each 32-bit pixel, turning the bitmap's BGRA byte
        /// order into the RGBA order the texture expects, then copies the locked bits into
        /// _rawTexture and uploads them. Every pixel is treated as four bytes, and the copied
        /// length must match the background texture, so the screenshot and back buffer must share
        /// their size.
        /// </summary>
        unsafe public void GetTexture2DFromBitmap(Bitmap bitmap)
        {
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            uint* pixelPtr = (uint*)bitmapData.Scan0;

            for (int i = 0; i < bitmapData.Height * bitmapData.Width; i++)
            {
                pixelPtr[i] = (pixelPtr[i] & 0xFF) << 16 | (pixelPtr[i] & 0xFF00) | (pixelPtr[i] & 0xFF0000) >> 16 | (pixelPtr[i] & 0xFF000000);
            }

            _rawTexture = new byte[bitmapData.Height * bitmapData.Stride];

            System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, _rawTexture, 0, _rawTexture.Length);

            _background.SetData(_rawTexture);

            bitmap.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Toggling full screen twice re-applies full-screen mode on the first active update after
        /// being inactive, and on the first active update at all, since wasFocused starts false;
        /// outside full screen wasFocused stays false.
        /// </summary>
        private void checkAppRegainedFocus()
        {
            if (!IsActive)
                wasFocused = false;
            else if (!wasFocused)
            {
                if (_graphics.IsFullScreen)
                {
                    wasFocused = true;
                    _graphics.ToggleFullScreen();
                    _graphics.ToggleFullScreen();
                }
            }
        }

        /// <summary>
        /// Paints a scale-by-scale block with its top-left at (x, y), clipped at the right and
        /// bottom screen edges; the index assumes each row is exactly _screenWidth * 4 bytes.
        /// </summary>
        private void SetPixel(int x, int y, Color color)
        {
            for (int i = x; i < x + _scale && i < _screenWidth; i++)
            {
                for (int j = y; j < y + _scale && j < _screenHeight; j++)
                {
                    int index = i * 4 + j * 4 * _screenWidth;
                    _rawTexture[index] = color.R;
                    _rawTexture[index + 1] = color.G;
                    _rawTexture[index + 2] = color.B;
                    _rawTexture[index + 3] = color.A;
                }
            }
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);

            _textureXmas = Content.Load<Texture2D>("godjul");

            song = Content.Load<Song>("WinterWonderland");

            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(song);
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed || Keyboard.GetState().IsKeyDown(Keys.Escape))
                Exit();

            // At most one block is released per update, and only while fewer than 800 are falling.
            if (_pixels.Count > 0 && _fallingPixels.Count < 800)
            {
                var pixelIndex = _random.Next(0, _pixels.Count);
                _fallingPixels.Add(_pixels[pixelIndex]);
                // Clearing the block to transparent opens a hole through which the logo drawn
                // beneath shows.
                SetPixel(_pixels[pixelIndex].X, _pixels[pixelIndex].Y, Color.Transparent);
                _pixels.RemoveAt(pixelIndex);
            }

            foreach (var fallingPixel in _fallingPixels)
            {
                fallingPixel.Update();

                // A block lands once it reaches its column's pile top: with height 1080 and pile
                // 2.5 that is Y 1070, then the pile becomes 2.6 and white is painted from Y
                // (int)(1080 - 10.4) = 1069.
                if (fallingPixel.Position.Y >= _screenHeight - (_baseLine[fallingPixel.X / _scale] * _scale))
                {
                    _baseLine[fallingPixel.X / _scale] += 0.1f;
                    SetPixel(fallingPixel.X, (int)(_screenHeight - (_baseLine[fallingPixel.X / _scale] * _scale)), Color.White);
                }
            }

            // Landed blocks are removed after the loop because foreach cannot change the list; the
            // test uses the raised pile, whose top is higher on screen, so each block that landed
            // still matches.
            _fallingPixels.RemoveAll(p => p.Position.Y >= _screenHeight - (_baseLine[p.X / _scale] * _scale));

            // Re-uploaded every update so new holes and pile growth become visible.
            _background.SetData(_rawTexture); 

            checkAppRegainedFocus();
            
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);

            _spriteBatch.Begin();
            // Order matters: the logo goes under the screenshot and is seen only through the
            // holes, then a faint tinted copy is drawn over everything.
            _spriteBatch.Draw(_textureXmas, new Vector2(_screenWidth / 2 - _textureXmas.Width / 2, _screenHeight / 2 - _textureXmas.Height / 2), Color.White);
            _spriteBatch.Draw(_background, Vector2.Zero, Color.White);
            _spriteBatch.Draw(_textureXmas, new Vector2(_screenWidth / 2 - _textureXmas.Width / 2, _screenHeight / 2 - _textureXmas.Height / 2), new Color(0.3f, 0.3f, 0.3f, 0.1f));
            foreach (var fallingPixel in _fallingPixels)
            {
                _spriteBatch.Draw(_textureWhite, new Rectangle((int)fallingPixel.Position.X, (int)fallingPixel.Position.Y, _scale, _scale), Color.White);
            }

            _spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
