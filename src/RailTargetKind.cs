using UnityEngine;namespace NorlaLia{public enum RailTargetKind:byte{Rail,Cart,Plank}}
