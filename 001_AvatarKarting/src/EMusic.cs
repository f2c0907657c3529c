/// <summary>
/// Music tracks: one menu track and three race tracks, numbered 0 to 3.
/// </summary>
public enum EMusic
{
    MENU,
    RACE1,
    RACE2,
    RACE3
};
