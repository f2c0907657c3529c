using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// Triangles seen from above (XZ), sorted into square cells so a point finds its triangle by
	/// testing only those of its cell. Triangles are numbered in index-buffer order.
	/// </summary>
	public class CPolyGrid {

		Vector3[] mCorners;		// three per triangle
		float mCellSize;
		float mMinX;
		float mMinZ;
		CDictionary<long, CArray<int>> mCells;

		CPolyGrid() {
		}

		/// <summary>
		/// The first indexCount indices, three per triangle, over the first vertexCount vertices.
		/// </summary>
		internal static CPolyGrid Create(VertexPositionColorTexture[] vertices, int vertexCount, short[] indices, int indexCount, float cellSize) {
			CPolyGrid grid = new CPolyGrid();
			grid.mCellSize = cellSize;
			grid.mCorners = new Vector3[indexCount];
			grid.mMinX = CMathUtils.LargeFloat();
			grid.mMinZ = CMathUtils.LargeFloat();
			for(int i = 0; i < vertexCount; ++i) {
				grid.mMinX = CMathUtils.Min(grid.mMinX, vertices[i].Position.X);
				grid.mMinZ = CMathUtils.Min(grid.mMinZ, vertices[i].Position.Z);
			}
			for(int i = 0; i < indexCount; ++i) {
				grid.mCorners[i] = vertices[indices[i]].Position;
			}
			grid.mCells = new CDictionary<long, CArray<int>>();
			for(int t = 0; t < grid.GetNumTriangles(); ++t) {
				grid.AddTriangle(t);
			}
			return grid;
		}

		/// <summary>
		/// Into every cell its XZ bounds touch.
		/// </summary>
		void AddTriangle(int triangle) {
			Vector3 a = mCorners[triangle * 3];
			Vector3 b = mCorners[triangle * 3 + 1];
			Vector3 c = mCorners[triangle * 3 + 2];
			int x0 = GetCell(System.Math.Min(a.X, System.Math.Min(b.X, c.X)), mMinX);
			int x1 = GetCell(System.Math.Max(a.X, System.Math.Max(b.X, c.X)), mMinX);
			int z0 = GetCell(System.Math.Min(a.Z, System.Math.Min(b.Z, c.Z)), mMinZ);
			int z1 = GetCell(System.Math.Max(a.Z, System.Math.Max(b.Z, c.Z)), mMinZ);
			for(int z = z0; z <= z1; ++z) {
				for(int x = x0; x <= x1; ++x) {
					CArray<int> cell;
					if(!mCells.Get(GetKey(x, z), out cell)) {
						cell = new CArray<int>();
						mCells.Add(GetKey(x, z), cell);
					}
					cell.Add(triangle);
				}
			}
		}

		int GetCell(float coord, float min) { return CMathUtils.Floor((coord - min) / mCellSize); }
		static long GetKey(int x, int z) { return ((long)x << 32) | (uint)z; }

		public int GetNumTriangles() {
			return mCorners.Length / 3;
		}

		/// <summary>
		/// False when no triangle lies under the point.
		/// </summary>
		public bool PointInsideTriangle(TVector2 point, ref int triangleIndex) {
			float u, v;
			return FindTriangle(point, ref triangleIndex, out u, out v);
		}

		/// <summary>
		/// The height of the triangle under the point, interpolated from its corners; false (and
		/// height untouched) when no triangle lies under it.
		/// </summary>
		public bool GetHeightAtPoint(TVector2 point, ref float height) {
			int triangle = 0;
			float u, v;
			if(FindTriangle(point, ref triangle, out u, out v)) {
				Vector3 a = mCorners[triangle * 3];
				height = a.Y + u * (mCorners[triangle * 3 + 1].Y - a.Y) + v * (mCorners[triangle * 3 + 2].Y - a.Y);
				return true;
			}
			return false;
		}

		/// <summary>
		/// u and v weigh the second and third corner (barycentric, in XZ).
		/// </summary>
		bool FindTriangle(TVector2 point, ref int triangleIndex, out float u, out float v) {
			u = 0.0f;
			v = 0.0f;
			CArray<int> cell;
			if(mCells.Get(GetKey(GetCell(point.mX, mMinX), GetCell(point.mY, mMinZ)), out cell)) {
				for(int i = 0; i < cell.Size(); ++i) {
					int t = cell.Get(i);
					Vector3 a = mCorners[t * 3];
					Vector3 b = mCorners[t * 3 + 1];
					Vector3 c = mCorners[t * 3 + 2];
					float abX = b.X - a.X, abZ = b.Z - a.Z;
					float acX = c.X - a.X, acZ = c.Z - a.Z;
					float apX = point.mX - a.X, apZ = point.mY - a.Z;
					float det = abX * acZ - acX * abZ;
					if(det != 0.0f) {
						u = (apX * acZ - acX * apZ) / det;
						v = (abX * apZ - apX * abZ) / det;
						if(u >= 0.0f && v >= 0.0f && u + v <= 1.0f) {
							triangleIndex = t;
							return true;
						}
					}
				}
			}
			return false;
		}
	}

}
