/*
 * Holds a sensor light's settings as plain properties: a timer mode, light thresholds, a sampling
 * interval, and two ambient and two plain timers, each with a start, a stop and an enable flag.
 */
using System;

namespace FenbeTra
{
    public class CalvonexSensorLightSettings
    {
        public int TimerMode { get; set; }
        public int AmbientLightThreshold { get; set; }
        /// <summary>
        /// These are nullable, so a timer's start or stop can hold no time at all.
        /// </summary>
        public DateTime? AmbientTimer1Start { get; set; }
        public DateTime? AmbientTimer1Stop { get; set; }
        public DateTime? AmbientTimer2Start { get; set; }
        public DateTime? AmbientTimer2Stop { get; set; }
        public DateTime? Timer1Start { get; set; }
        public DateTime? Timer1Stop { get; set; }
        public DateTime? Timer2Start { get; set; }
        public DateTime? Timer2Stop { get; set; }
        public bool AmbientTimer1Enable { get; set; }
        public bool AmbientTimer2Enable { get; set; }
        public bool Timer1Enable { get; set; }
        public bool Timer2Enable { get; set; }
        public int DarkAmbientLightThreshold { get; set; }
        public int BrightAmbientLightThreshold { get; set; }
        public int SamplingInterval { get; set; }
    }
}
