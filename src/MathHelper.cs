using System;
using RalveDor.Models;
using UnityEngine;

namespace RalveDor.Scripts
{
    public static class MathHelper
    {
        /// <summary>
        /// Where a shot of <paramref name="shotSpeed"/> from the shooter meets the moving target, or the
        /// target's position when no positive intercept time exists.
        /// </summary>
        public static Vector3 FirstOrderIntercept(Vector3 shooterPosition, Vector3 shooterVelocity, float shotSpeed,
            Vector3 targetPosition, Vector3 targetVelocity)
        {
            Vector3 relativeVelocity = targetVelocity - shooterVelocity;
            float interceptTime = FirstOrderInterceptTime(shotSpeed, targetPosition - shooterPosition, relativeVelocity);
            return interceptTime > 0f ? targetPosition + relativeVelocity * interceptTime : targetPosition;
        }

        /// <summary>
        /// The least positive t with |relativePosition + relativeVelocity t| = shotSpeed t, else 0.
        /// </summary>
        private static float FirstOrderInterceptTime(float shotSpeed, Vector3 relativePosition, Vector3 relativeVelocity)
        {
            float a = Vector3.Dot(relativeVelocity, relativeVelocity) - shotSpeed * shotSpeed;
            float b = 2f * Vector3.Dot(relativePosition, relativeVelocity);
            float c = Vector3.Dot(relativePosition, relativePosition);
            if (Math.Abs(a) < 0.001f)
            {
                return b < 0f ? -c / b : 0f;
            }

            float discriminant = b * b - 4f * a * c;
            if (discriminant < 0f)
            {
                return 0f;
            }

            float root = (float)Math.Sqrt(discriminant);
            float oneTime = (-b - root) / (2f * a);
            float otherTime = (-b + root) / (2f * a);
            float first = Math.Min(oneTime, otherTime);
            return first > 0f ? first : Math.Max(Math.Max(oneTime, otherTime), 0f);
        }

        /// <summary>
        /// Writes into <paramref name="result"/> the yaw (DegreesY, positive to the right) and pitch (DegreesX,
        /// negative up) of <paramref name="target"/> in the frame of <paramref name="aim"/>. Distance is left
        /// to the caller. <paramref name="debugObject"/> is not used; every caller passes null.
        /// </summary>
        public static void GetDegreesBetweenAimAndTarget(DegreesSpecifier result, Transform aim, Vector3 target,
            GameObject debugObject)
        {
            Vector3 local = aim.InverseTransformPoint(target);
            float horizontal = (float)Math.Sqrt(local.x * local.x + local.z * local.z);
            result.DegreesY = (float)(Math.Atan2(local.x, local.z) * 180.0 / Math.PI);
            result.DegreesX = (float)(-Math.Atan2(local.y, horizontal) * 180.0 / Math.PI);
        }
    }
}
