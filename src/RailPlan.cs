/*
 * Plain data for a rail plan: validity, an empty-by-default reason, item, position, yaw, distance,
 * direction, and track references.
 */
using UnityEngine;

namespace NorlaLia
{
    public sealed class RailPlan
    {
        public string Reason = "";
        public string Item;
        public bool Valid;
        public int Direction = 1;
        public Vector3 Position;
        public float Yaw;
        public float Distance;
        public int Track;
        public RailSegment Segment;
        public RailPlank Plank;
    }
}
