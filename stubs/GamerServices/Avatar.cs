// Stand-in for XNA 3.1's avatar types in Microsoft.Xna.Framework.GamerServices (AvatarDescription,
// AvatarRenderer, AvatarAnimation and their enums; MonoGame has no GamerServices namespace). There
// is no avatar runtime here: a description is a block of bytes (body type, height, then the look),
// the renderer draws nothing, and an animation runs its clock over a skeleton of identity bones.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarBodyType
    {
        Female,
        Male
    }

    public enum AvatarAnimationPreset
    {
        Stand0,
        Stand1,
        Stand2,
        Stand3,
        Stand4,
        Celebrate,
        Clap,
        Wave
    }

    /// <summary>
    /// The face an avatar pulls. The stand-in has one neutral face.
    /// </summary>
    public struct AvatarExpression
    {
    }

    /// <summary>
    /// An avatar's look as bytes: [0] body type, [1] height in centimetres over one metre, then the
    /// rest of the look. Only a block of the right length and a known body type is valid.
    /// </summary>
    public class AvatarDescription
    {
        private const int DescriptionLength = 64;

        private byte[] mDescription;

        public AvatarDescription(byte[] data)
        {
            mDescription = data;
        }

        public static AvatarDescription CreateRandom()
        {
            return CreateRandom(Random.Shared.Next(2) == 0 ? AvatarBodyType.Female : AvatarBodyType.Male);
        }

        public static AvatarDescription CreateRandom(AvatarBodyType bodyType)
        {
            byte[] data = new byte[DescriptionLength];
            Random.Shared.NextBytes(data);
            data[0] = (byte)bodyType;
            // 1.50 m to 1.99 m
            data[1] = (byte)(50 + Random.Shared.Next(50));
            return new AvatarDescription(data);
        }

        public byte[] Description
        {
            get { return mDescription; }
        }

        public bool IsValid
        {
            get { return mDescription != null && mDescription.Length == DescriptionLength && mDescription[0] <= (byte)AvatarBodyType.Male; }
        }

        /// <summary>
        /// In metres; 0 for an invalid description.
        /// </summary>
        public float Height
        {
            get { return IsValid ? 1.0f + mDescription[1] / 100.0f : 0.0f; }
        }
    }

    /// <summary>
    /// Draws an avatar with the given bones. The stand-in keeps its matrices and lights and draws
    /// nothing.
    /// </summary>
    public class AvatarRenderer
    {
        public AvatarRenderer(AvatarDescription avatarDescription, bool useLoadingEffect)
        {
            World = Matrix.Identity;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }

        public Vector3 AmbientLightColor { get; set; }
        public Vector3 LightDirection { get; set; }
        public Vector3 LightColor { get; set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression)
        {
        }
    }

    /// <summary>
    /// One of the built-in animations: a clock running over its length, looped or held at the end,
    /// with the skeleton's bone transforms (all identity: the stand-in has no motion data).
    /// </summary>
    public class AvatarAnimation
    {
        internal const int BoneCount = 64;

        private static readonly ReadOnlyCollection<Matrix> mIdentityBones = new ReadOnlyCollection<Matrix>(Array.ConvertAll(new Matrix[BoneCount], _bone => Matrix.Identity));

        public AvatarAnimation(AvatarAnimationPreset animationPreset)
        {
            CurrentPosition = TimeSpan.Zero;
        }

        public TimeSpan Length
        {
            get { return TimeSpan.FromSeconds(2.0); }
        }

        public TimeSpan CurrentPosition { get; set; }

        public ReadOnlyCollection<Matrix> BoneTransforms
        {
            get { return mIdentityBones; }
        }

        public AvatarExpression Expression
        {
            get { return new AvatarExpression(); }
        }

        /// <summary>
        /// Moves the clock on; past the end it wraps round when looping, else it stays at the end.
        /// </summary>
        public void Update(TimeSpan elapsedAnimationTime, bool loop)
        {
            TimeSpan position = CurrentPosition + elapsedAnimationTime;
            if (position >= Length)
            {
                position = loop ? TimeSpan.FromTicks(position.Ticks % Length.Ticks) : Length;
            }
            CurrentPosition = position;
        }
    }
}
