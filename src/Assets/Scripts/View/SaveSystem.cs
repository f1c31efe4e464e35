/*
 * Keeps one saved game as JSON in a single file under Unity's persistent data path. Save writes
 * it, Load rebuilds a Game from it and Delete removes it. Any exception is logged as a warning and
 * swallowed, so Load then returns null and the others simply return.
 */
using System.IO;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View
{
	public static class SaveSystem
	{
		private static string Path { get { return System.IO.Path.Combine(Application.persistentDataPath, "least_count_save.json"); } }

		public static bool HasSave { get { return File.Exists(Path); } }

		public static void Save(Game g)
		{
			// A null game, or one whose CanSave is false, leaves any existing file untouched.
			if (g == null || !g.CanSave) return;
			try { File.WriteAllText(Path, JsonUtility.ToJson(g.ToSave())); }
			catch (System.Exception e) { Debug.LogWarning("[LeastCount] Save failed: " + e.Message); }
		}

		public static Game Load()
		{
			try
			{
				if (!HasSave) return null;
				var data = JsonUtility.FromJson<SaveData>(File.ReadAllText(Path));
				return data != null ? Game.FromSave(data) : null;
			}
			catch (System.Exception e) { Debug.LogWarning("[LeastCount] Load failed: " + e.Message); return null; }
		}

		public static void Delete()
		{
			try { if (HasSave) File.Delete(Path); }
			catch (System.Exception e) { Debug.LogWarning("[LeastCount] Delete save failed: " + e.Message); }
		}
	}
}
