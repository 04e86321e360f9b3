/*
 * Lets a DateTime call JalnevoHelper's Unix-seconds conversion as an extension method.
 */
using System;

namespace Jalnevo
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimeSeconds(this DateTime dt)
        {
            return JalnevoHelper.ToUnixTimeSeconds(dt);
        }
    }
}
