/*
 * Draws a flat clock face on the horizontal plane with LineRenderers and animates it. The face has
 * a rippled circular boundary, up to twelve hour marks and two hands. OnEnable records the start
 * time, builds the boundary and marks once, and places both hands at their starting angles. Update
 * then derives every moving value from the age since that start, so re-enabling restarts the
 * animation from zero. Angles map to (sin, cos) on X and Z, so 0 degrees points along +Z and
 * increasing angles turn clockwise seen from above.
 */
using UnityEngine;

namespace Norns
{
    public sealed class TimeDilationVfxController : MonoBehaviour
    {
        public LineRenderer Boundary;
        public LineRenderer[] HourMarks;
        public LineRenderer FastHand, SlowHand;
        public ParticleSystem SuspendedSeconds;
        public Light ClockLight;
        private float _startedAt;

        private void OnEnable()
        {
            _startedAt = Time.time;
            BuildBoundary();
            BuildMarks();
            // These starting angles equal the Update formulas at age 0 (0 and 214 + 0), so the
            // hands do not jump on the first frame.
            SetHand(FastHand, 0f, 5.76f);
            SetHand(SlowHand, 214f,
                3.84f);
            SuspendedSeconds?.Play(true);
        }

        private void Update()
        {
            // The fast hand turns 36 degrees a second (a full turn in 10 s) and the slow hand 9
            // degrees a second (a full turn in 40 s).
            float age = Time.time - _startedAt;
            SetHand(FastHand, age * 36f,
                5.76f);
            SetHand(SlowHand,
                214f + age * 9f,
                3.84f);
            // The sine has a one-second period; clamping its negative half and raising it to the
            // 12th power leaves a short spike each second. At age 0.25, pulse is 1, giving a
            // boundary width multiplier of 1.42 and a light intensity of 1.63; for the second half
            // of each second it is 0.
            float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(age * Mathf.PI * 2f)), 12f);
            if (Boundary != null) Boundary.widthMultiplier = 1f + pulse * 0.42f;
            if (ClockLight != null) ClockLight.intensity = 0.48f + pulse * 1.15f;
        }

        private void BuildBoundary()
        {
            if (Boundary == null) return;
            // Point 72 has fraction 1 and angle 2π, which lands on point 0, so 73 points close the
            // ring over 72 segments.
            Boundary.positionCount = 73;
            for (int i = 0; i < 73; i++)
            {
                float fraction = i / 72f;
                float angle = fraction * Mathf.PI * 2f;
                // A 5-lobe and an 11-lobe wave together keep the radius within 8 × (1 ± 0.027),
                // about 7.78 to 8.22.
                float ripple = 1f
                    + Mathf.Sin(angle * 5f
                        + 0.4f)
                        * 0.018f
                    + Mathf.Sin(angle * 11f)
                        * 0.009f;
                float radius = 8f * ripple;
                Boundary.SetPosition(i, new Vector3(
                    Mathf.Sin(angle) * radius,
                    0.045f,
                    Mathf.Cos(angle) * radius));
            }
        }

        private void BuildMarks()
        {
            // A null array ends the loop at once. Angles always use i / 12, so entries past the
            // twelfth land on earlier slots.
            for (int i = 0; HourMarks != null && i < HourMarks.Length; i++)
            {
                LineRenderer line = HourMarks[i];
                if (line == null) continue;
                float angle = (i / 12f) * Mathf.PI * 2f;
                // Marks 0, 3, 6 and 9 start at 6.56 and the others at 7.04. All of them end at
                // 7.84, so those four are 1.28 long against 0.8.
                float inner = 8f
                    * (i % 3 == 0
                        ? 0.82f
                        : 0.88f);
                float outer = 7.84f;
                Vector3 direction = new Vector3(
                    Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                line.positionCount = 2;
                line.SetPosition(0, direction * inner + Vector3.up * 0.065f);
                line.SetPosition(1, direction * outer + Vector3.up * 0.065f);
            }
        }

        /// <summary>
        /// Each hand is three points: a tail 0.35 behind the centre, the centre, and the tip at
        /// length. All three are raised 0.09. A null hand is skipped.
        /// </summary>
        private static void SetHand(LineRenderer hand, float degrees, float length)
        {
            if (hand == null) return;
            float radians = degrees * Mathf.Deg2Rad;
            Vector3 direction = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
            hand.positionCount = 3;
            hand.SetPosition(0, -direction * 0.35f
                + Vector3.up * 0.09f);
            hand.SetPosition(1, Vector3.up * 0.09f);
            hand.SetPosition(2, direction * length + Vector3.up * 0.09f);
        }
    }
}
