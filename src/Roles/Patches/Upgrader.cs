/*
 * Keeps per-player upgrade levels in StatsManager's dictionaryOfDictionaries, keyed by stat name
 * and then Steam id. An empty id or a missing StatsManager makes writes do nothing and reads
 * return 0.
 */
using System;
using System.Collections.Generic;

namespace SynoRio.Roles.Patches;

/// <summary>Reads and writes per-player upgrade stat values.</summary>
public static class Upgrader
{
	public static void UpdateStat( int amount, string steamId, string stat )
	{
		// Example: level 2 plus -3 gives -1, which SetStat stores as 0.
		SetStat( GetStat( steamId, stat ) + amount, steamId, stat );
	}

	public static void SetStat( int level, string steamId, string stat )
	{
		if ( string.IsNullOrEmpty( steamId ) )
		{
			return;
		}

		var dictionary = GetOrCreateDictionary( stat );
		if ( dictionary != null )
		{
			dictionary[steamId] = Math.Max( 0, level );
		}
	}

	public static int GetStat( string steamId, string upgradeName )
	{
		if ( string.IsNullOrEmpty( steamId ) )
		{
			return 0;
		}

		// Reading an unknown stat also creates its empty dictionary as a side effect.
		var dictionary = GetOrCreateDictionary( upgradeName );
		return dictionary != null && dictionary.TryGetValue( steamId, out int level ) ? level : 0;
	}

	private static Dictionary<string, int> GetOrCreateDictionary( string stat )
	{
		if ( StatsManager.instance == null )
		{
			return null;
		}

		if ( !StatsManager.instance.dictionaryOfDictionaries.TryGetValue( stat, out var dictionary ) )
		{
			dictionary = new Dictionary<string, int>();
			StatsManager.instance.dictionaryOfDictionaries.Add( stat, dictionary );
		}

		return dictionary;
	}
}
