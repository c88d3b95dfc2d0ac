/*
 * Declares one internal enum whose members name the reward pool families a gambler can draw from.
 */
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using BepInEx.Logging;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace GalvoRix.BazaarGambler
{
	/// <summary>
	/// With no explicit values, members number from zero in order: Boss 0, Void 1, Hallowed 2.
	/// </summary>
	enum GamblerFamily
	{
		Boss,
		Void,
		Hallowed
	}
}
