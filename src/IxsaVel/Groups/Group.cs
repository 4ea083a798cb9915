/*
 * A named group with the color and skin index its members are given.
 */
using UnityEngine;

namespace IxsaVel.Groups
{
    public class Group
    {
        public string Name;
        public Color Color;
        public int SkinIndex;

        public Group(string name, Color color, int skinIndex)
        {
            Name = name;
            Color = color;
            SkinIndex = skinIndex;
        }
    }
}
