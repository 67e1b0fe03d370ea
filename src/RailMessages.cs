/*
 * Mirror messages for cart motion and text notices, plus a delegate that probes for a rail bed
 * near a point.
 */
using UnityEngine;
namespace NorlaLia
{
public struct RailMotion:Mirror.NetworkMessage{public string Session;public int Revision,CartId,RailId,Direction;public float Distance;public bool Running;}
public struct RailNotice:Mirror.NetworkMessage{public string Text;}
public delegate bool RailGroundProbe(V3 near,float above,float below,out V3 railBed);
}
