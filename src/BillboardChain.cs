/*
 * Gathers the points of one chain, each with a position, width, texture coordinate and colour, up
 * to a fixed count, and pairs them with a BillboardChainRender. One Initialize overload builds its
 * own renderer for a single chain from a texture name. The other reuses a renderer passed in, so
 * several chains can share one. Initialize must run before any other member, because the list and
 * the renderer are created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class BillboardChain
    {
        public struct Element
        {
            public Vector3 position;
            public float width;
            public float texCoord;
            public Color color;
        }

        private List<Element> elements;
        private BillboardChainRender billboardChainRender;

        public List<Element> Elements
        {
            get { return elements; }
        }

        public BillboardChainRender BillboardChainRender
        {
            get { return billboardChainRender; }
        }

        public void ClearElements()
        {
            elements.Clear();
        }

        public void AddElement(Vector3 pos, float width, float texCoord, Color color)
        {
            // The list is created with capacity maxElements and is never grown, so once it is full
            // each further call is dropped silently; with maxElements 0 nothing is ever added.
            if (elements.Count < elements.Capacity)
            {
                Element element;
                element.position = pos;
                element.width = width;
                element.texCoord = texCoord;
                element.color = color;
                elements.Add(element);
            }
        }

        public void Initialize(string textureName, int maxElements, ParticleBlendType blendType)
        {
            // Create element queue
            elements = new List<Element>(maxElements);

            // init render
            billboardChainRender = new BillboardChainRender();
            billboardChainRender.Initialize(textureName, maxElements, 1, blendType);
        }

        /// <summary>
        /// The render is used as given, so no texture or effect is loaded here.
        /// </summary>
        public void Initialize(int maxElements, BillboardChainRender render)
        {
            // Create element queue
            elements = new List<Element>(maxElements);

            // init render
            billboardChainRender = render;
        }
    }
}
