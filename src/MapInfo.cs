using System;

namespace Sollevia
{
    /// <summary>
    /// Note that this type is returned from the XNA content pipeline when a MapInfo.xml file is loaded.
    /// </summary>
    public struct MapInfo
    {
        public string MapName;
        public string MapPath;
        public string Author;
        public string Version;
        public int Width;
        public int Height;
        public bool AllowCtf;
        public bool DemoMap;

        public string SizeString
        { 
            get 
            {
                // Example: a 20 x 30 map has area 600 and is "Medium"; 500 is already Medium and
                // 800 is already Large.
                int area = Width * Height;

                if ( area < 500 )
                {
                    return "Small";
                }
                else if ( area < 800 )
                {
                    return "Medium";
                }
                else
                {
                    return "Large";
                }
            } 
        } 
    }
}
