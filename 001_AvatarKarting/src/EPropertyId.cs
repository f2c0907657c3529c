/// <summary>
/// Property identifiers for car sound, smoke and turbo, numbered 0 to 2.
/// </summary>
public enum EPropertyId
{
    CAR_SOUND = 0,
    CAR_SMOKE,
    CAR_TURBO
};
