// Stand-in for the game's Assembly-CSharp, with its Photon networking and Steam lobby: the methods that
// the patcher and the plug-in target. Each game method records the arguments it received in Calls.
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;

/// <summary>
/// Every game method in this stub does nothing but store its arguments in Calls.Received, replacing
/// whatever the previous call stored. A test can therefore read back exactly what the last call
/// passed.
/// </summary>
public static class Calls
{
    public static object[] Received;

    public static void Record(params object[] args) => Received = args;
}

public class PlayerController
{
    public void OverrideSpeed(float speed, float time, float blend) => Calls.Record(speed, time, blend);
}

public class PlayerHealth
{
    public void Hurt(int damage, bool ignoreShield, int source, bool fromHost) => Calls.Record(damage, ignoreShield, source, fromHost);

    public void HurtOther(int damage, float x, float y, bool ignoreShield, bool fromHost) => Calls.Record(damage, x, y, ignoreShield, fromHost);
}

public class PostProcessing
{
    public void VignetteOverride(float r, float g, float b, float intensity, float smoothness, float speedIn, float speedOut, int priority)
        => Calls.Record(r, g, b, intensity, smoothness, speedIn, speedOut, priority);
}

public class ParticleScriptExplosion
{
    public static void Spawn(float x, float y, float z, float size, int damage, int enemyDamage, float force, bool effectOnly, float shake)
        => Calls.Record(x, y, z, size, damage, enemyDamage, force, effectOnly, shake);
}

public class PhysGrabObjectImpactDetector
{
    public void DestroyObject(bool effects, bool forced) => Calls.Record(effects, forced);
}

public class PlayerVoiceChat
{
    public void OverridePitch(float pitch, float speedIn, float speedOut, float time, bool doLerp, float pitchNoise)
        => Calls.Record(pitch, speedIn, speedOut, time, doLerp, pitchNoise);
}

public class ChatManager
{
    public void PossessChat(int possessor, string message, float typingSpeed, float r, float g, float b, float delay, bool silent, string voice)
        => Calls.Record(possessor, message, typingSpeed, r, g, b, delay, silent, voice);
}

public class PlayerAvatar
{
    public void Spawn(float x, float z, bool force) => Calls.Record(x, z, force);
}

public class EnemyNavMeshAgent
{
    public void Warp(float position, bool keepVelocity) => Calls.Record(position, keepVelocity);
}

public class Sound
{
    public void PlayLoop(bool playing, float fadeIn, float fadeOut, float pitch, float volume) => Calls.Record(playing, fadeIn, fadeOut, pitch, volume);
}

public class PhysGrabber
{
    public void OverrideGrabRelease(int playerId, float time) => Calls.Record(playerId, time);
}

public class ValuableObject { }

public class StatsManager
{
    public static StatsManager instance = new StatsManager();

    public bool saveFileReady;
    public string saveData;

    public void LoadGame(string fileName, List<string> backupList)
    {
        saveData = File.ReadAllText(fileName);
        saveFileReady = true;
    }
}

public class SteamLobbyManager
{
    public void HostLobby(bool _open) => Calls.Record(_open);
}

public class LevelGenerator
{
    private PauseToken prefabLoadPause;
    public bool prefabLoadChecked;

    public LevelGenerator(PauseToken pause)
    {
        prefabLoadPause = pause;
    }

    public void PrefabLoadCheck() => prefabLoadChecked = true;
}

namespace Photon.Pun
{
    // Holds incoming network messages back while a level's prefabs load.
    public class PauseToken : IDisposable
    {
        public int refreshes;

        public void Dispose() { }
    }

    public static class PhotonNetwork
    {
        public static void IncomingMessagesPauseRefresh(PauseToken token) => token.refreshes++;
    }
}
