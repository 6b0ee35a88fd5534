/*
 * Holds the choices for one match (map, mode, bot skill, theme, limits and player counts) as a
 * value type that can be compared field by field and written to or read from a binary stream.
 * Serialize and Deserialize must keep the same field order, because the stream carries no field
 * names or tags.
 */
using System;
using System.IO;

namespace Sollevia
{
    public struct GameSettings
    {
        public static bool operator ==(GameSettings x, GameSettings y)
        {
            // Compares all ten fields; MapFile uses string equality, so two null map names count
            // as equal.
            return x.MapFile == y.MapFile 
                && x.GameMode == y.GameMode
                && x.BotSkill == y.BotSkill
                && x.Theme == y.Theme
                && x.TimeLimit == y.TimeLimit
                && x.FragLimit == y.FragLimit
                && x.TeamFragLimit == y.TeamFragLimit
                && x.CaptureLimit == y.CaptureLimit
                && x.NumLocalPlayers == y.NumLocalPlayers
                && x.NumBots == y.NumBots;
        }
        
        public static bool operator !=(GameSettings x, GameSettings y)
        {
            return !(x == y);
        }

        public override bool Equals(object obj)
        {
            if ( obj is GameSettings )
            {
                return (this == (GameSettings)obj);
            }

            // Any object that is not a GameSettings is handed to the base comparison.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public void Serialize(BinaryWriter writer)
        {
            // MapFile must not be null here, because BinaryWriter.Write(string) rejects null; the
            // enums are written as 32-bit integers.
            writer.Write(MapFile);
            writer.Write((int)GameMode);
            writer.Write((int)BotSkill);
            writer.Write((int)Theme);
            writer.Write(TimeLimit);
            writer.Write(FragLimit);
            writer.Write(TeamFragLimit);
            writer.Write(CaptureLimit);
            writer.Write(NumLocalPlayers);
            writer.Write(NumBots);
        }

        public static GameSettings Deserialize(BinaryReader reader)
        {
            GameSettings settings = new GameSettings();
            settings.MapFile = reader.ReadString();
            // These casts accept any integer, so a value with no matching enum member passes
            // through unchecked.
            settings.GameMode = (GameModeType)reader.ReadInt32();
            settings.BotSkill = (BotSkill)reader.ReadInt32();
            settings.Theme = (Theme)reader.ReadInt32();
            settings.TimeLimit = reader.ReadInt32();
            settings.FragLimit = reader.ReadInt32();
            settings.TeamFragLimit = reader.ReadInt32();
            settings.CaptureLimit = reader.ReadInt32();
            settings.NumLocalPlayers = reader.ReadInt32();
            settings.NumBots = reader.ReadInt32();
            return settings;
        }

        public string MapFile;
        public GameModeType GameMode;
        public BotSkill BotSkill;
        public Theme Theme;

        // Match rules
        public int TimeLimit;
        public int FragLimit;
        public int TeamFragLimit;
        public int CaptureLimit;

        // Players in the game.
        public int NumLocalPlayers;
        public int NumBots;
    }
}
