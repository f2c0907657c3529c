/*
 * Builds a heightfield terrain from a height-map image and splits it into a grid of sector meshes
 * that are added to the scene. Each sample becomes one vertex: height from the height map, colour
 * from the blend map, alpha from the light map. Neighbouring sectors share their border rows and
 * columns. Sample index 0 lies at world X = mLengthX and Z = mLengthZ, and indices grow towards
 * lower world values; the query methods invert that mapping to read height, light and blend colour
 * at world points. Each sector's vertex array is kept so FlattenVerticesAboveMesh can edit and
 * re-upload it later.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
	public class CTerrain
	{
		//--------------------------------------------------------------------------------------------------------------
		public struct TParams
		{
			public string mHeightMap;
			public string mLightMap;
			public string mBlendMap;
			public float mLengthX;
			public float mLengthZ;
			public float mMaxHeight;
			public int mNumSectorsX;
			public int mNumSectorsZ;
			//
			public string mTexture0;
			public string mTexture1;
			public string mTexture2;
			public string mTexture3;
			public string mNormalMapSuffix;
			public float mTextureRepeat;
			public float mDetailRepeat;
			public string mShader;
			public TColor mFogColor;
			public bool mFogEnabled;
			public float mFogDistance; // -1 is default
			public TVector3 mLight0Dir;
			public TColor mLight0Color;
			public float mShininess;	// -1 is default
			public float mSpecular;		// -1 is default
		}

		//----------------------------------------------------------------------------------------------------------------------
		private struct TSectorMesh
		{
			public VertexPositionColorTexture[] mVertices;
			public CEditMesh mMesh;
		}

		//----------------------------------------------------------------------------------------------------------------------
		private struct TSectorParams
		{
			public int mX0;
			public int mY0;
			public int mX1;
			public int mY1;
			public float mIncU;
			public float mIncV;
		}

		//--------------------------------------------------------------------------------------------------------------
		private TParams mParams;
		private CHeightMap mHeightMap;
		private CHeightMap mLightMap;
		private Texture2D mBlendMapTexture;
		private Color[] mBlendMapColors;
		private float mScaleX;
		private float mScaleZ;
		private float mMinHeight;
		/// <summary>
		/// One entry per sector in creation order, holding the uploaded vertex array so it can be
		/// changed later.
		/// </summary>
		private CArray<TSectorMesh> mSectors;

		//--------------------------------------------------------------------------------------------------------------
		internal CTerrain(TParams param, CScene scene)
		{
			mParams = param;
			// Start value for the running minimum over each sector's bounding box; it stays 100 if
			// every sector lies higher.
			mMinHeight = 100.0f;
			mSectors = new CArray<TSectorMesh>();

			// load images
			mHeightMap = new CHeightMap(CEngine.LoadTexture(param.mHeightMap));
			mLightMap = new CHeightMap(CEngine.LoadTexture(param.mLightMap));
			mBlendMapTexture = CEngine.LoadTexture(param.mBlendMap);
			// Without a blend map the array keeps one element and is never indexed, since every
			// read first checks the texture for null.
			mBlendMapColors = new Color[1];
			if (mBlendMapTexture != null)
			{
				mBlendMapColors = new Color[mBlendMapTexture.Width * mBlendMapTexture.Height];
				mBlendMapTexture.GetData(mBlendMapColors);
			}

			// calculate scale factors
			mScaleX = param.mLengthX / mHeightMap.GetSizeX();
			// World units per sample on each axis, e.g. mLengthX 512 over 256 samples gives 2.
			mScaleZ = param.mLengthZ / mHeightMap.GetSizeY();

			// get sector size
			int sectorSizeX = mHeightMap.GetSizeX() / param.mNumSectorsX;
			// The last sector takes the remainder and ends on the last sample. Example: 257 samples
			// in 4 sectors gives 64, 64, 64 and 65.
			int lastSectorSizeX = mHeightMap.GetSizeX() - (param.mNumSectorsX - 1) * sectorSizeX;
			int sectorSizeZ = mHeightMap.GetSizeY() / param.mNumSectorsZ;
			int lastSectorSizeZ = mHeightMap.GetSizeY() - (param.mNumSectorsZ - 1) * sectorSizeZ;

			// init sector params
			TSectorParams _sectorParams;
			// Sector ranges are inclusive sample indices. With a single sector the range is
			// 0..size-1; otherwise a sector ends on the first sample of the next one.
			_sectorParams.mY0 = 0; _sectorParams.mY1 = param.mNumSectorsZ > 1 ? sectorSizeZ : sectorSizeZ-1;
			// Texture coordinates run from 0 at the first sample to mTextureRepeat at the last; a
			// repeat of 8 over 257 samples gives steps of 8/256 = 0.03125.
			_sectorParams.mIncU = param.mTextureRepeat / (mHeightMap.GetSizeX()-1);
			_sectorParams.mIncV = param.mTextureRepeat / (mHeightMap.GetSizeY()-1);
			for (int z = 0; z < param.mNumSectorsZ; z++)
			{
				_sectorParams.mX0 = 0; _sectorParams.mX1 = param.mNumSectorsX > 1 ? sectorSizeX : sectorSizeX-1;
				for (int x = 0; x < param.mNumSectorsX; x++)
				{
					// create copy of terrain
					CreateSector(param, scene, _sectorParams);

					// make copy next to it
					_sectorParams.mX0 = _sectorParams.mX1;	// note: overlapping edges
					// Tracing 257 samples in 4 sectors (size 64, last 65) gives the ranges 0..64,
					// 64..128, 128..192 and 192..256, each 65 samples wide.
					_sectorParams.mX1 = _sectorParams.mX0 + (x < param.mNumSectorsX-2 ? sectorSizeX : lastSectorSizeX-1);
				}

				// move up
				_sectorParams.mY0 = _sectorParams.mY1;	// note: overlapping edges
				// Rows advance the same way as columns, so Z ranges follow the same pattern as the
				// X trace.
				_sectorParams.mY1 = _sectorParams.mY0 + (z < param.mNumSectorsZ-2 ? sectorSizeZ : lastSectorSizeZ-1);
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		private void CreateSector(TParams param, CScene scene, TSectorParams sector)
		{
			// get sector size
			int _sizeX = sector.mX1 - sector.mX0 + 1;
			// Ranges are inclusive, so 0..64 gives 65 samples on a side.
			int _sizeZ = sector.mY1 - sector.mY0 + 1;

			// init edit mesh
			int _vertexCount = _sizeX * _sizeZ;
			// Two triangles per grid cell: a 65 by 65 sector has 4225 vertices, 8192 triangles and
			// 24576 indices.
			int _faces = (_sizeX - 1) * (_sizeZ - 1) * 2;
			int _indexCount = _faces * 3;
			CEditMesh _mesh = new CEditMesh(_vertexCount, _indexCount, PrimitiveType.TriangleList, VertexPositionColorTexture.VertexElements, VertexPositionColorTexture.SizeInBytes, true);

			// init mesh vertices
			InitVertices(_mesh, param, sector);

			// init mesh faces
			if (_mesh.Has32bitIndices())
			{
				// The mesh decides the index width; both builders produce the same triangle
				// layout.
				InitIntFaces(_mesh, _sizeX, _sizeZ);
			}
			else
			{
				InitShortFaces(_mesh, _sizeX, _sizeZ);
			}

			// create shader
			if (param.mShader != null && param.mShader != "")
			{
				_mesh.SetShader(param.mShader, null);
			}
			// Without a non-empty shader name, the mesh's existing first shader is configured as
			// is.
			_mesh.GetShader(0).SetDiffuseTexture(0, param.mTexture0);
			_mesh.GetShader(0).SetDiffuseTexture(1, param.mTexture1);
			_mesh.GetShader(0).SetDiffuseTexture(2, param.mTexture2);
			_mesh.GetShader(0).SetDiffuseTexture(3, param.mTexture3);
			_mesh.GetShader(0).SetFogColor(param.mFogColor);
			_mesh.GetShader(0).SetFogEnabled(param.mFogEnabled);
			_mesh.GetShader(0).SetFogDistance(param.mFogDistance);
			_mesh.GetShader(0).SetTexCoordScale(param.mDetailRepeat);
			if (param.mNormalMapSuffix != null && param.mNormalMapSuffix != "")
			{
				// Normal maps are looked up by appending the suffix to the names of layers 1 to 3;
				// layer 0 gets none.
				_mesh.GetShader(0).SetNormalMap(0, param.mTexture1 + param.mNormalMapSuffix);
				_mesh.GetShader(0).SetNormalMap(1, param.mTexture2 + param.mNormalMapSuffix);
				_mesh.GetShader(0).SetNormalMap(2, param.mTexture3 + param.mNormalMapSuffix);
			}
			_mesh.GetShader(0).SetLight(0, param.mLight0Dir, param.mLight0Color);
			_mesh.GetShader(0).SetShininess(param.mShininess);
			_mesh.GetShader(0).SetSpecularPower(param.mSpecular);

			// add to scene
			mMinHeight = CMathUtils.Min(mMinHeight, _mesh.GetBoundingBox().Min.Y);
			scene.AddNode(_mesh, null);
		}

		//--------------------------------------------------------------------------------------------------------------
		private void InitVertices(CEditMesh mesh, TParams param, TSectorParams sector)
		{
			// Vertices are filled row by row (z outer, x inner), so local index (x - mX0) + (z -
			// mY0) * sizeX matches the corner indices the face builders compute.
			VertexPositionColorTexture[] _vertices = new VertexPositionColorTexture[mesh.GetVertexCount()];

			int _index = 0;
			for (int z = sector.mY0; z <= sector.mY1; z++)
			{
				float _posZ = param.mLengthZ - z * mScaleZ;
				for (int x = sector.mX0; x <= sector.mX1; x++)
				{
					_vertices[_index].Position.X = param.mLengthX - x * mScaleX;
					_vertices[_index].Position.Y = mHeightMap.GetPointHeight(x, z) * param.mMaxHeight;
					_vertices[_index].Position.Z = _posZ;

					Color _color = Color.White;
					if (mBlendMapTexture != null)
					{
						// The blend map is read with the height map's sample coordinates, so each
						// sample x, z must lie inside the blend texture.
						_color = mBlendMapColors[x + z * mBlendMapTexture.Width];
					}
					// Convert.ToByte rounds to the nearest value and throws for results outside
					// 0..255, so light-map values must stay within 0..1.
					_color.A = System.Convert.ToByte(mLightMap.GetPointHeight(x, z) * 255);
					_vertices[_index].Color = _color;

					// Coordinates use global sample indices, so vertices on a shared sector edge
					// get identical coordinates in both sectors.
					_vertices[_index].TextureCoordinate = new Vector2(x * sector.mIncU, z * sector.mIncV);
					_index++;
				}
			}

			// set mesh
			mesh.SetVertices(_vertices);

			// save sector
			TSectorMesh _sector;
			// The same array that was uploaded is stored, so later edits to it can be sent again
			// with SetVertices.
			_sector.mMesh = mesh;
			_sector.mVertices = _vertices;
			mSectors.Add(_sector);
		}

		//----------------------------------------------------------------------------------------------------------------------
		private void InitIntFaces(CEditMesh mesh, int sizeX, int sizeY)
		{
			// init faces
			int[] _faces = new int[mesh.GetIndexCount()];
			int _count = 0;
			for (int z = 0; z < sizeY - 1; z++)
			{
				// Each cell is split along one of its two diagonals. The choice alternates per
				// cell, and the first cell alternates per row, forming a checkerboard.
				bool _align = z % 2 == 0;
				for (int x = 0; x < sizeX - 1; x++)
				{
					// Corners of cell (x, z): 1 is (x, z), 2 is (x+1, z), 4 is (x, z+1) and 3 is
					// (x+1, z+1).
					int _corner1 = x + z * sizeX;
					int _corner2 = _corner1 + 1;
					int _corner4 = _corner1 + sizeX;
					int _corner3 = _corner4 + 1;
					_faces[_count++] = _corner1;
					// Aligned cells give triangles 1-3-4 and 1-2-3, split on the 1-3 diagonal; the
					// others give 1-2-4 and 4-2-3, split on the 2-4 diagonal.
					_faces[_count++] = _align ? _corner3 : _corner2;
					_faces[_count++] = _corner4;
					_faces[_count++] = _align ? _corner1 : _corner4;
					_faces[_count++] = _corner2;
					_faces[_count++] = _corner3;
					_align = !_align;
				}
			}

			// set to mesh
			mesh.SetIndices(_faces);
		}

		//----------------------------------------------------------------------------------------------------------------------
		private void InitShortFaces(CEditMesh mesh, int sizeX, int sizeY)
		{
			// init faces
			short[] _faces = new short[mesh.GetIndexCount()];
			int _count = 0;
			for (int z = 0; z < sizeY - 1; z++)
			{
				// Same layout as InitIntFaces, with each index narrowed to a 16-bit short.
				bool _align = z % 2 == 0;
				for (int x = 0; x < sizeX - 1; x++)
				{
					int _corner1 = x + z * sizeX;
					int _corner2 = _corner1 + 1;
					int _corner4 = _corner1 + sizeX;
					int _corner3 = _corner4 + 1;
					_faces[_count++] = (short)_corner1;
					_faces[_count++] = _align ? (short)_corner3 : (short)_corner2;
					_faces[_count++] = (short)_corner4;
					_faces[_count++] = _align ? (short)_corner1 : (short)_corner4;
					_faces[_count++] = (short)_corner2;
					_faces[_count++] = (short)_corner3;
					_align = !_align;
				}
			}

			// set to mesh
			mesh.SetIndices(_faces);
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetMaxHeight()
		{
			return mParams.mMaxHeight;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetMinHeight()
		{
			// Lowest bounding-box Y over all sectors as built, or 100 if that is lower.
			return mMinHeight;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetScaleFactorX()
		{
			return mScaleX;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetScaleFactorZ()
		{
			return mScaleZ;
		}

		//--------------------------------------------------------------------------------------------------------------
		public CHeightMap GetHeightMap()
		{
			return mHeightMap;
		}

		//--------------------------------------------------------------------------------------------------------------
		public CHeightMap GetLightMap()
		{
			return mLightMap;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetHeightAtPoint(ref TVector3 point)
		{
			// convert x/z to texture space
			float x = (mParams.mLengthX - point.mX) / mScaleX;
			float z = (mParams.mLengthZ - point.mZ) / mScaleZ;
			// return interpolated height
			return mHeightMap.GetInterpolatedPointHeight(x, z) * mParams.mMaxHeight;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetHeightAtPoint(TVector3 point)
		{
			return GetHeightAtPoint(ref point);
		}

		//--------------------------------------------------------------------------------------------------------------
		public Color GetColorAtPoint(TVector3 point, float scale, float alpha)
		{
			// convert x/z to texture space
			float x = (mParams.mLengthX - point.mX) / mScaleX;
			float z = (mParams.mLengthZ - point.mZ) / mScaleZ;
			// return intensity
			float _intensity = mLightMap.GetInterpolatedPointHeight(x, z);
			// The light value is scaled, then clamped (0.6 at scale 2 gives 1), and returned as a
			// grey with the given alpha.
			_intensity = CMathUtils.Clamp(_intensity * scale, 0.0f, 1.0f);
			return new Color(_intensity, _intensity, _intensity, alpha);
		}

		//--------------------------------------------------------------------------------------------------------------
		public Color GetBlendMapColorAtPoint(TVector3 point)
		{
			Color _color = Color.White;
			if (mBlendMapTexture != null && mBlendMapColors != null)
			{
				// Rounds to the nearest sample and clamps into the texture, so points beyond the
				// terrain take the edge colour; without a blend map the result is white.
				int x = CMathUtils.Round((mParams.mLengthX - point.mX) / mScaleX);
				int z = CMathUtils.Round((mParams.mLengthZ - point.mZ) / mScaleZ);
				x = CMathUtils.Clamp(x, 0, mBlendMapTexture.Width-1);
				z = CMathUtils.Clamp(z, 0, mBlendMapTexture.Height-1);
				_color = mBlendMapColors[x + z * mBlendMapTexture.Width];
			}
			return _color;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void FlattenVerticesAboveMesh(CPolyGrid polyGrid, float offset)
		{
			// A null grid ends the loop before any sector is visited.
			for (int _i = 0; polyGrid != null && _i < mSectors.Size(); _i++)
			{
				bool _modified = false;
				// _sector is a struct copy, but mVertices is an array reference, so the writes
				// below change the stored vertices.
				TSectorMesh _sector = mSectors.Get(_i);

				int _count = _sector.mVertices.Length;
				for (int _v = 0; _v < _count; _v++)
				{
					Vector3 _position = _sector.mVertices[_v].Position;
					float _gridHeight = 0;
					if (polyGrid.GetHeightAtPoint(new TVector2(_position.X, _position.Z), ref _gridHeight))
					{
						// Keeps the terrain at least offset below the grid: grid height 10, offset
						// 0.5 and vertex height 9.8 move the vertex to 9.5.
						if (_position.Y + offset > _gridHeight)
						{
							_sector.mVertices[_v].Position.Y = _gridHeight - offset;
							_modified = true;
						}
					}
				}

				// Only sectors that changed are uploaded again.
				if (_modified == true)
				{
					_sector.mMesh.SetVertices(_sector.mVertices);
				}
			}
		}
	}
}
