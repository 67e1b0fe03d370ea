/*
 * Plain serializable state for one rail station: position, yaw, health and cargo.
 */
using System;

namespace NorlaLia
{
    /// <summary>
    /// Serializable rail station state.
    /// </summary>
    [System.Serializable]
    public sealed class RailStation
    {
        public int    Id;
        public V3     Position;
        public float  Yaw;
        public float  Health = 1f;
        /// <summary>
        /// Each new station gets its own store, starting with Capacity 1000.
        /// </summary>
        public CargoStore Cargo = new CargoStore() { Capacity = 1000 };
    }
}
