namespace Highscores
{
    /// <summary>
    /// Raised when the table changes, passing the component and its current top score.
    /// </summary>
    public delegate void HighscoresChanged(HighscoreComponent sender, Highscore highestScore);

    /// <summary>
    /// The component whose table the delegate reports on. Nothing in the game creates it.
    /// </summary>
    public class HighscoreComponent
    {
    }
}
