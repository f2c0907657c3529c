/*
 * Owns one smoke and one fire particle emitter for a car, built from the "Smoke" and "Fire"
 * emitter database records, assigned to scene 2 and added to the world on construction. Callers
 * enable each emitter at positions derived from the two wheel positions they pass, and disable it
 * when it is no longer needed. Release removes both emitters from the world and clears the fields.
 * After that the enable and disable methods have no emitter to act on.
 */
using Framework;
using Framework.Logic;

public class CCarSmokeProperty : CProperty
{
    // data members

    private CParticleEmitter mSmokeEmitter;
    private CParticleEmitter mFireEmitter;

    // methods

    public CCarSmokeProperty(int id, int carId)
    :
        base(id)
    {
        CParticleEmitter.TParams emitterParams;

        emitterParams = new CParticleEmitter.TParams();
        CDatabaseManager.GetParticleEmitterDB().GetRecord("Smoke").CopyToEmitterParams(ref emitterParams);
        // Both emitters use scene 2 in place of whatever scene the record set.
        emitterParams.mSceneId = 2;

        // smoke emitters
        mSmokeEmitter = new CParticleEmitter((int)EEntityId.PARTICLE_EMITTER1 + carId - (int)EEntityId.CAR1, emitterParams);
        CWorld.AddEntity(mSmokeEmitter);

        // fire emitters
        emitterParams = new CParticleEmitter.TParams();
        // A fresh params struct is filled, so no smoke settings carry over into the fire emitter.
        CDatabaseManager.GetParticleEmitterDB().GetRecord("Fire").CopyToEmitterParams(ref emitterParams);
        emitterParams.mSceneId = 2;

        // The entity id is offset by the car's distance from CAR1. For example, car CAR1+2 gets
        // PARTICLE_EMITTER2+2, and its smoke emitter gets PARTICLE_EMITTER1+2.
        mFireEmitter = new CParticleEmitter((int)EEntityId.PARTICLE_EMITTER2 + carId - (int)EEntityId.CAR1, emitterParams);
        CWorld.AddEntity(mFireEmitter);
    }

    public override void Update(TTime elapsed)
    {
    }

    public void Release()
    {
        // The null checks and the clearing make a second Release do nothing.
        if (mSmokeEmitter != null)
        {
            CWorld.RemoveEntity(mSmokeEmitter.GetId());
            mSmokeEmitter.Release();
            mSmokeEmitter = null;
        }

        if (mFireEmitter != null)
        {
            CWorld.RemoveEntity(mFireEmitter.GetId());
            mFireEmitter.Release();
            mFireEmitter = null;
        }
    }

    public void EnableSmokeEmitters(TVector3 leftWheelPos, TVector3 rightWheelPos)
    {
        // Smoke spans the two wheels, using the left wheel as one end and the right wheel as the
        // other.
        mSmokeEmitter.SetPosition1(leftWheelPos);
        mSmokeEmitter.SetPosition2(rightWheelPos);
        mSmokeEmitter.Enable(true);
    }

    public void DisableSmokeEmitters()
    {
        mSmokeEmitter.Enable(false);
    }

    public void EnableFireEmitters(TVector3 leftWheelPos, TVector3 rightWheelPos)
    {
        // Fire sits in a narrow band 21% to 23% of the way from the left wheel to the right. For
        // example, wheels at x=0 and x=2 give x=0.42 and x=0.46.
        TVector3 position = leftWheelPos.Lerp(rightWheelPos, 0.21f);
        mFireEmitter.SetPosition1(position);
        position = leftWheelPos.Lerp(rightWheelPos, 0.23f);
        mFireEmitter.SetPosition2(position);
        mFireEmitter.Enable(true);
    }

    public void DisableFireEmitters()
    {
        mFireEmitter.Enable(false);
    }
}
