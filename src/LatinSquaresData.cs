using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Latin squares data.
/// </summary>
public class LatinSquaresData : MonoBehaviour {
	
	private LevelDataAccessor _levelDataAccessor;
	public TextAsset[] _levelData;

	/// <summary>
	/// Gets a value indicating whether data has been loaded.
	/// </summary>
	/// <value><c>true</c> if data loaded; otherwise, <c>false</c>.</value>
	public bool dataLoaded {
		get;
		set;
	}

	void Start () {
		dataLoaded = false;
	}
	
	/// <summary>
	/// Gets a random level data.
	/// </summary>
	/// <value>The random level.</value>
	public LevelDataAccessor randomLevel {
		get {
			return _levelDataAccessor;
		}
	}
	
	/// <summary>
	/// Loads binary data.
	/// </summary>
	public void DoLoad() {
		float startLoadTime = Time.realtimeSinceStartup;
		_levelDataAccessor = new LevelDataAccessor();
		_levelDataAccessor._levels = new List< LevelData >[ _levelData.Length ] [];

		for ( int i = 0; i < _levelData.Length; ++i )
		{
			// Each bundled asset holds one serialized array of level lists; its index here becomes
			// the size index the accessor uses, with the array index inside being difficulty.
			_levelDataAccessor._levels[ i ] = new BinaryFormatter().Deserialize( new MemoryStream( _levelData[ i ].bytes ) ) as List<LevelData>[];
		}
		
		dataLoaded = true;
	}
	
	/// <summary>
	/// Raw data for serializer.
	/// </summary>
	public class RawData {
		public Level level;
		public class Level
		{
			[XmlAttribute]
			public int size;

			[XmlAttribute]
			public int hint;
			
			[XmlAttribute]
			public int AD;
			
			[XmlAttribute]
			public int SAD;
			
			[XmlElement( ElementName = "d" )]
			public CellData[] data;
			public class CellData
			{
				[XmlAttribute]
				public string d;
			}
		}
	}

	/// <summary>
	/// Level data for binary serializer.
	/// </summary>
	[System.Serializable]
	public class LevelData {
		public byte hint;
		public bool autoDigits;
		public CellData[] cells;

		/// <summary>
		/// Upgrade from raw data format.
		/// </summary>
		/// <param name="level">Raw data.</param>
		public void Upgrade( RawData.Level level )
		{
			int size = level.size;
			hint = (byte)level.hint;
			autoDigits = (level.AD == 1);
	
			// Cells are stored row-major; a cell the raw data does not list, or fails to parse,
			// stays null.
			cells = new CellData[ size * size ];
			RawData.Level.CellData[] cellData = level.data;
			foreach (RawData.Level.CellData cell in cellData) {
				// Parse values from string
				string[] cellDataString = cell.d.Split( new char[]{ '#' } );
				CellData data = new CellData();
				int r = 0, c = 0, f = 0;
				if (
					int.TryParse( cellDataString[ 0 ], out r ) &&
					int.TryParse( cellDataString[ 1 ], out c ) &&
					byte.TryParse( cellDataString[ 2 ], out data.color ) &&
					byte.TryParse( cellDataString[ 3 ], out data.number ) &&
					int.TryParse( cellDataString[ 4 ], out f ) )
				{
					// Raw colours start at 1, stored ones at 0.
					data.color -= 1;
					data.filled = (f == 1);
					cells[ ( r - 1 ) * size + ( c - 1 ) ] = data;
				}
			}
		}

		/// <summary>
		/// Latin squares' cell data.
		/// </summary>
		[System.Serializable]
		public class CellData 
		{
			public byte color;
			public byte number;
			public bool filled;
			public override string ToString() {
				return "c: " + color + ", n: " + number + ", (" + filled + ")";
			}
		}

	}

	/// <summary>
	/// Level data accessor.
	/// </summary>
	public class LevelDataAccessor
	{
		public List< LevelData >[][] _levels;

		/// <summary>
		/// Gets the level data.
		/// </summary>
		/// <value>The <see cref="LevelData"/>.</value>
		public LevelData this[ int size, int difficulty ] {
			get {
				// Out-of-range size or difficulty, or an empty list, gives null rather than
				// throwing; negative indices are not checked.
				if ( size >= _levels.Length ) 
				{
					return null;
				} else if ( difficulty >= _levels[ size ].Length ) 
				{
					return null;
				} else if ( _levels[ size ][ difficulty ].Count == 0 )
				{
					return null;
				} else {
					// Random.Range with int arguments excludes the upper bound, so every level in
					// the list can be picked.
					return _levels[ size ][ difficulty ][ Random.Range( 0, _levels[ size ][ difficulty ].Count ) ];
				}
			}
		}
	}
}
