/// <summary>
/// Camera identifiers; CROWD is used by the crowd scene, and MAX is 12.
/// </summary>
public enum ECameraId
{
    CHASE_NEAR = 0,
    CHASE_NEAR2,
    CHASE_FAR,
    CHASE_FAR2,
    FIRST_PERSON,
    FIRST_PERSON2,
    FREE,
    INTRO,
    PODIUM,
    SHADOW,
    CAR_PREVIEW,
    CROWD,

    MAX
};
