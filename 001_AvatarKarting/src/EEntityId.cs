/// <summary>
/// Entity identifiers: cameras use 0 to 8, and cars, drivers and emitters start at fixed bases from
/// 100.
/// </summary>
public enum EEntityId
{
    FREE_CAMERA = 0,
    CHASE_CAMERA_NEAR,
    CHASE_CAMERA_NEAR2,
    CHASE_CAMERA_FAR,
    CHASE_CAMERA_FAR2,
    FIRST_PERSON_CAMERA,
    FIRST_PERSON_CAMERA2,
    INTRO_CAMERA,
    PODIUM_CAMERA,
    CAR1 = 100,
    DRIVER1 = 200,
    PARTICLE_EMITTER1 = 300,
    PARTICLE_EMITTER2 = 400,
};
