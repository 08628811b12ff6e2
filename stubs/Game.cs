// Stand-in for the game's own types, a game server that can't be had here: plain types with just the
// members that src/ and the start call. The methods that Patches.cs hooks are kept out of their callers
// (NoInlining) so that Harmony's patches run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StableHash
{
	// The same number for the same name on every run, unlike string.GetHashCode.
	public static int GetStableHashCode(this string text)
	{
		int hash = 5381;
		foreach (char c in text)
		{
			hash = unchecked(hash * 33 ^ c);
		}
		return hash;
	}
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;

	public bool m_isServer = true;

	private void Awake()
	{
		instance = this;
		new ZDOMan();
		new ZRoutedRpc();
	}

	public bool IsServer() => m_isServer;

	public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
	}
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;

	public List<GameObject> m_prefabs = new();
	private readonly Dictionary<int, GameObject> _namedPrefabs = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs)
		{
			_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
		}
	}

	public GameObject GetPrefab(int hash) => _namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ZDOMan
{
	public static ZDOMan instance;

	public Action<ZDO> m_onZDODestroyed;
	public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
	private uint _nextUid;

	public ZDOMan()
	{
		instance = this;
	}

	/// <summary>
	/// A fixed 1 here, where the game gives each session its own id.
	/// </summary>
	public static long GetSessionID() => 1;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
	{
		var zdo = new ZDO(uid, position);
		zdo.SetPrefab(prefabHash);
		m_objectsByID[uid] = zdo;
		return zdo;
	}

	public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(GetSessionID(), ++_nextUid), position, prefabHash);

	public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

	public void DestroyZDO(ZDO zdo)
	{
		m_objectsByID.Remove(zdo.m_uid);
		m_onZDODestroyed?.Invoke(zdo);
	}
}

public struct ZDOID
{
	public static readonly ZDOID None = default;

	public readonly long UserID;
	public readonly uint ID;

	public ZDOID(long userID, uint id)
	{
		UserID = userID;
		ID = id;
	}

	public bool IsNone() => UserID == 0 && ID == 0;
}

public class ZDO
{
	public ZDOID m_uid;
	private readonly Vector3 _position;
	private Quaternion _rotation;
	private int _prefab;
	private long _owner;
	private readonly Dictionary<int, long> _longs = new();
	private readonly Dictionary<int, byte[]> _byteArrays = new();

	public ZDO(ZDOID uid, Vector3 position)
	{
		m_uid = uid;
		_position = position;
	}

	public uint DataRevision { get; set; }

	public bool Persistent { get; set; }

	public ObjectType Type { get; set; }

	public bool Distant { get; set; }

	public int GetPrefab() => _prefab;

	public void SetPrefab(int prefab) => _prefab = prefab;

	public Vector3 GetPosition() => _position;

	public Quaternion GetRotation() => _rotation;

	public void SetRotation(Quaternion rotation) => _rotation = rotation;

	public long GetOwner() => _owner;

	public void SetOwner(long owner) => _owner = owner;

	public void Set(int hash, long value) => _longs[hash] = value;

	public void Set(int hash, byte[] value) => _byteArrays[hash] = value;

	public long GetLong(int hash, long defaultValue) => _longs.TryGetValue(hash, out long value) ? value : defaultValue;

	public byte[] GetByteArray(int hash) => _byteArrays.TryGetValue(hash, out byte[] value) ? value : null;

	public enum ObjectType
	{
		Default
	}
}

public static class ZDOVars
{
	public static readonly int s_itemData = "itemData".GetStableHashCode();
	public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

public class ZPackage
{
	private readonly MemoryStream _stream = new();
	private readonly BinaryWriter _writer;
	private readonly BinaryReader _reader;

	public ZPackage()
	{
		_writer = new BinaryWriter(_stream);
		_reader = new BinaryReader(_stream);
	}

	public ZPackage(byte[] data) : this()
	{
		_writer.Write(data);
		SetPos(0);
	}

	public void Write(int value) => _writer.Write(value);

	public void Write(float value) => _writer.Write(value);

	public int ReadInt() => _reader.ReadInt32();

	public float ReadSingle() => _reader.ReadSingle();

	public int GetPos() => (int)_stream.Position;

	public void SetPos(int position) => _stream.Position = position;

	public byte[] GetArray() => _stream.ToArray();
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;

	public ZRoutedRpc()
	{
		instance = this;
	}

	// Hands in a call as it arrives from a client; the parameters are ints or floats.
	public void InvokeRoutedRPC(ZDOID targetZDO, string methodName, params object[] parameters)
	{
		var package = new ZPackage();
		foreach (object parameter in parameters)
		{
			if (parameter is int number)
			{
				package.Write(number);
			}
			else
			{
				package.Write((float)parameter);
			}
		}
		package.SetPos(0);
		HandleRoutedRPC(new RoutedRPCData { m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode(), m_parameters = package });
	}

	// The game hands the call on to the target's handler; the nodes here have none.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void HandleRoutedRPC(RoutedRPCData data)
	{
	}

	public class RoutedRPCData
	{
		public ZDOID m_targetZDO;
		public int m_methodHash;
		public ZPackage m_parameters;
	}
}

public class ZNetView : MonoBehaviour
{
	public bool m_persistent;
	public ZDO.ObjectType m_type;
	public bool m_distant;
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public static void SaveToZDO(ItemData itemData, ZDO zdo)
	{
		var package = new ZPackage();
		package.Write(itemData.m_stack);
		package.Write(itemData.m_pickedUp ? 1 : 0);
		zdo.Set(ZDOVars.s_itemData, package.GetArray());
	}

	public static void LoadFromZDO(ItemData itemData, ZDO zdo)
	{
		var package = new ZPackage(zdo.GetByteArray(ZDOVars.s_itemData));
		itemData.m_stack = package.ReadInt();
		itemData.m_pickedUp = package.ReadInt() != 0;
	}

	public class ItemData
	{
		public int m_stack = 1;
		public bool m_pickedUp;
		public GameObject m_dropPrefab;
		public SharedData m_shared = new();

		public ItemData Clone() => (ItemData)MemberwiseClone();

		public class SharedData
		{
			public int m_maxStackSize = 1;
		}
	}
}

public class DropTable
{
	public List<DropData> m_drops = new();

	public struct DropData
	{
		public GameObject m_item;
	}
}

public class MineRock : MonoBehaviour
{
	public DropTable m_dropItems;
}

public class MineRock5 : MonoBehaviour
{
	public DropTable m_dropItems;
}

public class TreeLog : MonoBehaviour
{
	public DropTable m_dropWhenDestroyed;
	public float m_spawnDistance;
}

public class TreeBase : MonoBehaviour
{
	public DropTable m_dropWhenDestroyed;
}

public class DropOnDestroyed : MonoBehaviour
{
	public DropTable m_dropWhenDestroyed;
}

public enum DestructibleType
{
	Default,
	Tree
}

public class Destructible : MonoBehaviour
{
	public DestructibleType m_destructibleType;
	public HitData.DamageModifiers m_damages;
}

public class HitData
{
	public enum DamageModifier
	{
		Normal,
		Immune,
		Ignore
	}

	public struct DamageModifiers
	{
		public DamageModifier m_blunt;
		public DamageModifier m_slash;
		public DamageModifier m_pierce;
		public DamageModifier m_chop;
		public DamageModifier m_pickaxe;
	}
}

public class Piece : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
}
