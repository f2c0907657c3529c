/*
 * Checks the game opens on the start screen alone, and that a virtual pad's Start replaces it with
 * the main menu.
 */
using System.Collections;
using AvatarKarting;
using Xunit;

public class StartTests
{
    [Fact]
    public void GameStartsOnTheStartScreenAndStartOpensTheMainMenu() => GameProcess.Run(() => CScript.Play(new Game1(), Steps()));

    static IEnumerable Steps()
    {
        // One frame first, so the game window exists before the pad is created.
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.Opened("StartWindow");
        Assert.False(GameSteps.IsOpen("MainMenu"));
        yield return GameSteps.StartToMainMenu(pad);
        Assert.False(GameSteps.IsOpen("StartWindow"));
    }
}
