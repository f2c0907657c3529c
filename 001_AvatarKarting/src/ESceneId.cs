/// <summary>
/// Scene slots; SCREEN is an alias of MAIN (2), so MAX is 3.
/// </summary>
public enum ESceneId
{
    CAR_PREVIEW = 0,
    CROWD,
    MAIN,
    SCREEN = MAIN,

    MAX
};
