/*
 * Starts the game and disposes it once its run loop ends.
 */
using Xmas2023;

class Program
{
    static void Main(string[] args)
    {
        using (var game = new Xmas())
        {
            game.Run();
        }
    }
}
