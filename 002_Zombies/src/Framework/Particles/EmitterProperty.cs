/*
 * Describes a particle emitter setting as a base value plus a symmetric variance, and samples it.
 * Each GetValue overload picks a random value between BaseValue - Variance and BaseValue +
 * Variance using ParticleEngine.Random. A plain value converts implicitly into a property with
 * default variance, which for the int, float, vector, Color and TimeSpan types sampled here means
 * no spread around the base.
 */
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Framework.Particles
{
    public struct EmitterProperty<T>
    {
        public T BaseValue;
        public T Variance;

        public EmitterProperty(T value)
        {
            BaseValue = value;
            Variance = default(T);
        }
        public EmitterProperty(T value, T variance)
        {
            BaseValue = value;
            Variance = variance;
        }

        public static implicit operator EmitterProperty<T>(T value)
        {
            return new EmitterProperty<T>(value);
        }
    }

    public static class EmitterPropertyExtensions
    {
        public static int GetValue(this EmitterProperty<int> property)
        {
            int min = property.BaseValue - property.Variance;
            int max = property.BaseValue + property.Variance;

            // Lerp runs in float and the cast truncates. Base 10 with variance 2 gives 8 up to
            // just under 12, so the results are in practice 8 through 11.
            return (int)MathHelper.Lerp(min, max, (float)ParticleEngine.Random.NextDouble());
        }
        public static float GetValue(this EmitterProperty<float> property)
        {
            float min = property.BaseValue - property.Variance;
            float max = property.BaseValue + property.Variance;

            return MathHelper.Lerp(min, max, (float)ParticleEngine.Random.NextDouble());
        }
        public static Vector3 GetValue(this EmitterProperty<Vector3> property)
        {
            Vector3 min = property.BaseValue - property.Variance;
            Vector3 max = property.BaseValue + property.Variance;

            // Each component draws its own random fraction, so the components vary independently
            // within their own ranges.
            return new Vector3()
            {
                X = MathHelper.Lerp(min.X, max.X, (float)ParticleEngine.Random.NextDouble()),
                Y = MathHelper.Lerp(min.Y, max.Y, (float)ParticleEngine.Random.NextDouble()),
                Z = MathHelper.Lerp(min.Z, max.Z, (float)ParticleEngine.Random.NextDouble())
            };
        }
        public static Vector4 GetValue(this EmitterProperty<Vector4> property)
        {
            Vector4 min = property.BaseValue - property.Variance;
            Vector4 max = property.BaseValue + property.Variance;

            return new Vector4()
            {
                X = MathHelper.Lerp(min.X, max.X, (float)ParticleEngine.Random.NextDouble()),
                Y = MathHelper.Lerp(min.Y, max.Y, (float)ParticleEngine.Random.NextDouble()),
                Z = MathHelper.Lerp(min.Z, max.Z, (float)ParticleEngine.Random.NextDouble()),
                W = MathHelper.Lerp(min.W, max.W, (float)ParticleEngine.Random.NextDouble())
            };
        }
        public static Color GetValue(this EmitterProperty<Color> property)
        {
            // The Color(Vector4) constructor clamps each channel to 0..1, so a range reaching past
            // full or zero intensity is cut off at that edge. A single random fraction then drives
            // all four channels together, unlike the Vector4 overload.
            Color min = new Color(property.BaseValue.ToVector4() - property.Variance.ToVector4());
            Color max = new Color(property.BaseValue.ToVector4() + property.Variance.ToVector4());

            return Color.Lerp(min, max, (float)ParticleEngine.Random.NextDouble());
        }
        public static System.TimeSpan GetValue(this EmitterProperty<System.TimeSpan> property)
        {
            System.TimeSpan min = property.BaseValue - property.Variance;
            System.TimeSpan max = property.BaseValue + property.Variance;

            // Interpolates in float seconds, so the result's precision follows float seconds
            // rather than TimeSpan ticks.
            return System.TimeSpan.FromSeconds(MathHelper.Lerp((float)min.TotalSeconds, (float)max.TotalSeconds, (float)ParticleEngine.Random.NextDouble()));
        }
    }
}
