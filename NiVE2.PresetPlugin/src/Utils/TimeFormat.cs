/*
 * Holds three fixed GUIDs, each naming a unit for a time value: frame count, sample count, or
 * media time in units of one ten-millionth of a second.
 */
using System;

namespace NiVE2.PresetPlugin.Utils
{
    class TimeFormat
    {
        /// <summary>
        /// フレーム数を扱う
        /// </summary>
        public static readonly Guid Frame = new Guid("7B785570-8C82-11CF-BC0C-00AA00AC74F6");

        /// <summary>
        /// サンプル数を扱う
        /// </summary>
        public static readonly Guid Sample = new Guid("7B785572-8C82-11CF-BC0C-00AA00AC74F6");

        /// <summary>
        /// メディアタイム(10,000,000分の1秒)を扱う
        /// </summary>
        public static readonly Guid MediaTime = new Guid("7B785574-8C82-11CF-BC0C-00AA00AC74F6");
    }
}
