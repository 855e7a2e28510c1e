/*
 * Loads Sudoku level sets from binary-serialized TextAssets and picks random levels by size and
 * difficulty. RawData describes the XML layout, and LevelData.Upgrade turns one XML level into a
 * flat cell array. DoLoad starts a coroutine that deserializes one asset per frame into a
 * LevelDataAccessor. randomLevel should only be used once dataLoaded is true.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class SudokuObjectsData : MonoBehaviour
{
	/// <summary>
	/// Each asset must deserialize to a List&lt;LevelData&gt;[] indexed by difficulty; an asset's
	/// position in this array is its size index in the accessor.
	/// </summary>
	public TextAsset[] _levelData;
	private LevelDataAccessor _levelDataAccessor;

	public bool dataLoaded { get; set; }

	// loads the level data
	// provides random levels from the data set
	public LevelDataAccessor randomLevel { get { return _levelDataAccessor; } }

	#region Serializable classes
	// xml data
	public class RawData
	{
		public Level level;

		public class Level
		{
			[XmlAttribute]
			public int size;
			[XmlAttribute]
			public int hint;
			[XmlAttribute]
			public int AD;	// auto digits
			[XmlAttribute]
			public int SAD;
			[XmlElement(ElementName = "d")]
			public CellData[] data;

			public class CellData
			{
				[XmlAttribute]
				public string d;
			}
		}
	}

	// the serializable data for saving and loading
	[Serializable]
	public class LevelData
	{
		public byte hint;
		public bool autoDigits;
		public CellData[] cells;

		public void Upgrade(RawData.Level level)
		{
			var size = level.size;

			hint = (byte) level.hint;
			autoDigits = level.AD == 1;

			cells = new CellData[size * size];

			foreach (var c in level.data)
			{
				// Each entry is "row#col#color#number#filled" with 1-based row and column; in a
				// size-9 level, "2#3#4#5#1" fills index 11 with color 3, number 5, filled true.
				var cData = c.d.Split('#');

				CellData cell = new CellData();
				int row = 0;
				int col = 0;
				int filled = 0;

				// When a field does not parse, that cell is skipped and its array slot stays null.
				if (int.TryParse(cData[0], out row) &&
				    int.TryParse(cData[1], out col) &&
				    byte.TryParse(cData[2], out cell.color) &&
				    byte.TryParse(cData[3], out cell.number) &&
				    int.TryParse(cData[4], out filled))
				{
					cell.color--;
					cell.filled = filled == 1;

					cells[((row - 1) * size) + (col - 1)] = cell;
				}
			}
		}

		[Serializable]
		public class CellData
		{
			public byte color;
			public byte number;
			public bool filled;

			public override string ToString()
			{
				return "c: " + color + ", n: " + number + ", (" + filled + ")";
			}
		}
	}

	public class LevelDataAccessor
	{
		public List<LevelData>[][] _levels;

		/// <summary>
		/// Returns null when the size or difficulty is past the end or the list is empty; otherwise
		/// it returns a random element, because Random.Range excludes the upper bound for ints.
		/// </summary>
		public LevelData this[int size, int difficulty]
		{
			get
			{
				if (size >= _levels.Length) {
					return null;
				}

				if (difficulty >= _levels[size].Length || 
				    _levels[size][difficulty].Count == 0) {
					return null;
				}
				return _levels[size][difficulty][UnityEngine.Random.Range(0, _levels[size][difficulty].Count)];
			}
		}
	}
	#endregion

    // Use this for initialization
	void Start ()
	{
		dataLoaded = false;
	}

	public void DoLoad()
	{
		if( !dataLoaded )
			StartCoroutine(dataLoader());
	}

	IEnumerator dataLoader()
	{
		var start = Time.realtimeSinceStartup;
		
		_levelDataAccessor = new LevelDataAccessor();
		_levelDataAccessor._levels = new List<LevelData>[_levelData.Length][];

		for (int i = 0; i < _levelData.Length; ++i)
		{
			// Waits one frame before each asset so the deserialization is spread over several
			// frames.
			yield return 0;

			_levelDataAccessor._levels[i] = 
				new BinaryFormatter().Deserialize(
					new MemoryStream(_levelData[i].bytes)) 
				as List<LevelData>[];
		}
		
		// Set only after every asset has loaded, which makes it the signal that randomLevel is
		// ready to use.
		dataLoaded = true;
	}
}
