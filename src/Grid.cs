/*
 * Holds the level as a two-dimensional array of GridSquare indexed [x, z], with each cell
 * SectionSize world units wide. LoadMap reads an XML map, sizes the array from the Squares element
 * and links each square to its up to eight neighbours. It then fills squares in file order with
 * BlockSection layers and has each square calculate its levels. The queries map world X and Z to a
 * cell by dividing by SectionSize and clamping into the grid, or search squares by the type of
 * their top block. OnUnloadLevel drops the array, so Width, Height and every query need a loaded
 * map.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class Grid : ComponentBase<Grid>
    {
        public const float SectionSize = 10.0f;

        private GridSquare[,] squares;

        public int Width { get { return squares.GetLength(0); } }
        public int Height { get { return squares.GetLength(1); } }

        /// <summary>
        /// Replaces any previous array. Neighbours are linked only where they exist, so edge
        /// squares get five and corner squares get three.
        /// </summary>
        void InitializeGrid(int width, int height)
        {
            // Create the grid.
            squares = new GridSquare[width, height];
            for (int x = 0; x < width; x++)
                for (int z = 0; z < height; z++)
                    squares[x, z] = new GridSquare(x, z);

            // Setup neighbors.
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < height; z++)
                {
                    GridSquare middle = squares[x, z];
                    if (x > 0)
                        middle.SetNeighbor(squares[x - 1, z], NeighborDirection.Left);
                    if (x < width - 1)
                        middle.SetNeighbor(squares[x + 1, z], NeighborDirection.Right);
                    // Smaller z counts as Top and larger z as Bottom.
                    if (z > 0)
                        middle.SetNeighbor(squares[x, z - 1], NeighborDirection.Top);
                    if (z < height - 1)
                        middle.SetNeighbor(squares[x, z + 1], NeighborDirection.Bottom);
                    if (x > 0 && z > 0)
                        middle.SetNeighbor(squares[x - 1, z - 1], NeighborDirection.TopLeft);
                    if (x < width - 1 && z > 0)
                        middle.SetNeighbor(squares[x + 1, z - 1], NeighborDirection.TopRight);
                    if (x > 0 && z < height - 1)
                        middle.SetNeighbor(squares[x - 1, z + 1], NeighborDirection.BottomLeft);
                    if (x < width - 1 && z < height - 1)
                        middle.SetNeighbor(squares[x + 1, z + 1], NeighborDirection.BottomRight);
                }
            }
        }

        public GridSquare[,] Squares { get { return squares; } }

        public void LoadMap(string mapFile)
        {
            // DTD processing is prohibited and no resolver is set, so the reader does not fetch
            // external resources.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(mapFile, readerSettings))
            {
                doc = XDocument.Load(reader);
            }
            XElement root = doc.Root;

            // Author
            string author = root.Attribute("Author").Value;

            // Version
            string version = root.Attribute("Version").Value;

            // Grid "Squares"
            XElement elemSquares = root.Element("Squares");
            int width = int.Parse(elemSquares.Attribute("Width").Value);
            int height = int.Parse(elemSquares.Attribute("Height").Value);
            InitializeGrid(width, height);

            // rowIndex is the x index and columnIndex the z index. Squares are read with x varying
            // fastest, so on a width of 3 the fourth Square element goes to [0, 1].
            int rowIndex = 0;
            int columnIndex = 0;

            // Iterate through each square.
            foreach (XElement elemSquare in elemSquares.Elements("Square"))
            {
                // Add each layer to the square.
                foreach (XElement elemLayer in elemSquare.Elements("Layer"))
                {
                    // Each Layer needs Index, Rotation and TypeName attributes. A missing
                    // attribute makes Value throw a NullReferenceException, and a non-numeric
                    // Index or Rotation makes int.Parse throw.
                    int localLevel = int.Parse(elemLayer.Attribute("Index").Value);
                    int rotation = int.Parse(elemLayer.Attribute("Rotation").Value);
                    string blockTypeName = elemLayer.Attribute("TypeName").Value;
                    squares[rowIndex, columnIndex].AddSection(new BlockSection(squares[rowIndex, columnIndex], blockTypeName, localLevel, rotation));
                }
                // Levels are calculated only after all layers of the square have been added.
                squares[rowIndex, columnIndex].CalculateLevels();

                rowIndex++;
                if (rowIndex >= width)
                {
                    rowIndex = 0;
                    columnIndex++;
                }
            }
        }

        public override void OnUnloadLevel()
        {
            squares = null;
        }

        /// <summary>
        /// Draws the grid
        /// </summary>
        [Conditional("DEBUG")]
        public void DrawDebug(Camera camera)
        {
            DebugDraw.Instance.Begin3D(PrimitiveType.LineList, camera);

            // Width + 1 lines are needed to close the last column. Example: a width of 4 draws
            // lines at x = 0, 10, 20, 30 and 40.
            for (int x = 0; x < Width + 1; x++)
            {
                DebugDraw.Instance.DrawLine(new Vector3(x * SectionSize, 0.0f, 0.0f),
                    new Vector3(x * SectionSize, 0.0f, Height * SectionSize), Color.White);
            }

            for (int z = 0; z < Height + 1; z++)
            {
                DebugDraw.Instance.DrawLine(new Vector3(0.0f, 0.0f, z * SectionSize),
                    new Vector3(Width * SectionSize, 0.0f, z * SectionSize), Color.White);
            }

            DebugDraw.Instance.End();
        }


        #region Queries

        /// <summary>
        /// Shared result list that is cleared on each call, so a list returned by
        /// GetMatchingSquares is overwritten by the next call.
        /// </summary>
        List<GridSquare> matchingSquares = new List<GridSquare>();

        public List<GridSquare> GetMatchingSquares(string blockTypeName)
        {
            matchingSquares.Clear();

            int maxX = squares.GetUpperBound(0);
            int maxZ = squares.GetUpperBound(1);
            for (int lowX = squares.GetLowerBound(0); lowX <= maxX; ++lowX)
            {
                for (int lowZ = squares.GetLowerBound(1); lowZ <= maxZ; ++lowZ)
                {
                    GridSquare square = squares[lowX, lowZ];
                    // Squares without sections are skipped, and only the top section's type is
                    // compared.
                    if (square.BlockSections.Count > 0 && square.TopBlockSection.BlockTypeName == blockTypeName)
                    {
                        matchingSquares.Add(square);
                    }
                }
            }

            return matchingSquares;
        }

        public GridSquare GetRandomSquare(string blockTypeName)
        {
            List<GridSquare> matches = GetMatchingSquares(blockTypeName);

            if (matches.Count > 0)
            {
                // Uniform pick among matches. When nothing matches, null is returned.
                int index = Util.Random.Next(matches.Count);
                return matches[index];
            }

            return null;
        }

        public GridSquare GetClosestSquare(Vector3 position)
        {
            // The cast truncates toward zero and the clamp keeps the result inside the grid.
            // Example: X = 25 gives column 2, and X = -5 gives 0.
            int x = (int)(position.X / SectionSize);
            int z = (int)(position.Z / SectionSize);
            x = Util.Clamp(x, 0, Width - 1);
            z = Util.Clamp(z, 0, Height - 1);
            return squares[x, z];
        }

        public float GetLevel(Vector3 position)
        {
            int x = (int)(position.X / SectionSize);
            int z = (int)(position.Z / SectionSize);
            x = Util.Clamp(x, 0, Width - 1);
            z = Util.Clamp(z, 0, Height - 1);
            // Offsets are the position within the cell as a fraction from 0 to 1. Example: X = 25
            // gives cell 2 with offset 0.5. Beyond the edge, X = 120 on a width of 10 clamps to
            // cell 9, and its offset of 3 is clamped to 1.
            float xOffset = position.X / SectionSize - x;
            float zOffset = position.Z / SectionSize - z;
            xOffset = MathHelper.Clamp(xOffset, 0.0f, 1.0f);
            zOffset = MathHelper.Clamp(zOffset, 0.0f, 1.0f);
            return squares[x, z].Levels.GetInterpolatedLevel(xOffset, zOffset);
        }
        #endregion
    }
}
