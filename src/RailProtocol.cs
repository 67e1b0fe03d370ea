/*
 * Defines the request and snapshot messages exchanged over Mirror, the kinds of action a request
 * can name, and the current protocol number.
 */
using Mirror;
using System;
using UnityEngine;
namespace NorlaLia
{
public enum ActionKind:byte{Hello,Place,Start,Deposit,Withdraw,Hit}
public static class RailProtocol{public const int Current=5;}
public struct RailRequest:NetworkMessage{public int Protocol,Sequence,Revision,Number,Amount;public string Session,Item;public ActionKind Action;public Vector3 Position;public float Yaw;}
public struct RailSnapshot:NetworkMessage{public string Session,Data;public int Sequence,Index,Count;}
}
