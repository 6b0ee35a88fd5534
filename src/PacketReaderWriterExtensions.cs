using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
    /// <summary>
    /// Extension methods that pack game state into network messages; every Write here has a
    /// matching Read that must consume the same fields in the same order.
    /// </summary>
    public static class PacketReaderWriterExtensions
    {
        /// <summary>
        /// Margin allowed outside the map on X and Z, and half the span allowed on Y.
        /// </summary>
        private const float worldSizeBuffer = 1000;
        private const float maximumSpeed = 200;
        private const float maximumAngularSpeed = 10;

        #region Write functions

        /// <summary>
        /// Writes a packet type to a packetWriter
        /// </summary>
        public static void Write(this PacketWriter packetWriter, PacketType packetType)
        {
            packetWriter.Write((byte)packetType);
        }

        /// <summary>
        /// Reads a packet type from a packetreader
        /// </summary>
        public static PacketType ReadPacketType(this PacketReader packetReader)
        {
            return (PacketType)packetReader.ReadByte();
        }

        /// <summary>
        /// Writes a float as an ushort, with loss of precision
        /// </summary>
        public static void WriteShortFloat(this PacketWriter packetWriter, float value, float min, float max)
        {
            // The value is mapped to 0..1 across [min, max]; out-of-range values are clamped to
            // the nearest end rather than wrapped.
            float percent = (value - min) / (max - min);
            // clamp between 0 and 1
            percent = (percent < 0.0f) ? 0.0f : percent;
            percent = (percent > 1.0f) ? 1.0f : percent;
            // Example with min -1, max 1 and value 0: percent 0.5 gives 32767.5, which Math.Round
            // rounds to the even 32768.
            ushort val = (ushort)Math.Round(percent * (float)ushort.MaxValue);
            packetWriter.Write(val);
        }


        /// <summary>
        /// Reads an ushort as a float, with loss of precision
        /// </summary>
        public static float ReadShortFloat(this PacketReader packetReader, float min, float max)
        {
            ushort val = packetReader.ReadUInt16();
            // The divisor equals ushort.MaxValue, so 0 reads back as min and 65535 as max. The
            // step is (max - min) / 65535, e.g. 400 / 65535 ≈ 0.006 for velocity.
            float percent = (float)val / 65535.0f;
            // Continuing the example, 32768 reads back as about 0.0000153, not exactly 0.
            float number = min + percent * (max - min);
            return number;
        }

        /// <summary>
        /// Writes a vector3 to a packetWriter, with loss of precision.
        /// X and Z range from -buffer to mapSize+buffer.
        /// Y ranges from -buffer to buffer.
        /// </summary>
        public static void WritePosition(this PacketWriter packetWriter, Vector3 position)
        {
            // The reader computes these same ranges, so both ends must have the same grid size or
            // positions decode wrongly.
            float width = ComponentBase<Grid>.Instance.Width * Grid.SectionSize;
            float height = ComponentBase<Grid>.Instance.Height * Grid.SectionSize;
            packetWriter.WriteShortFloat(position.X, -worldSizeBuffer, width + worldSizeBuffer);
            packetWriter.WriteShortFloat(position.Y, -worldSizeBuffer, worldSizeBuffer);
            packetWriter.WriteShortFloat(position.Z, -worldSizeBuffer, height + worldSizeBuffer);
        }

        /// <summary>
        /// Reads a vector3 from a packetreader, with loss of precision.
        /// X and Z range from -buffer to mapSize+buffer.
        /// Y ranges from -buffer to buffer.
        /// </summary>
        public static Vector3 ReadPosition(this PacketReader packetReader)
        {
            // Must match the ranges in WritePosition exactly.
            float width = ComponentBase<Grid>.Instance.Width * Grid.SectionSize;
            float height = ComponentBase<Grid>.Instance.Height * Grid.SectionSize;
            return new Vector3(
                x: packetReader.ReadShortFloat(-worldSizeBuffer, width + worldSizeBuffer),
                y: packetReader.ReadShortFloat(-worldSizeBuffer, worldSizeBuffer),
                z: packetReader.ReadShortFloat(-worldSizeBuffer, height + worldSizeBuffer));
        }

        /// <summary>
        /// Writes a vector3 to a packetWriter, with loss of precision.
        /// Each axis ranges from -maximumSpeed to maximumSpeed.
        /// </summary>
        public static void WriteVelocity(this PacketWriter packetWriter, Vector3 velocity)
        {
            packetWriter.WriteShortFloat(velocity.X, -maximumSpeed, maximumSpeed);
            packetWriter.WriteShortFloat(velocity.Y, -maximumSpeed, maximumSpeed);
            packetWriter.WriteShortFloat(velocity.Z, -maximumSpeed, maximumSpeed);
        }

        /// <summary>
        /// Reads a vector3 from a packetreader, with loss of precision.
        /// Each axis ranges from -maximumSpeed to maximumSpeed.
        /// </summary>
        public static Vector3 ReadVelocity(this PacketReader packetReader)
        {
            return new Vector3(
                x: packetReader.ReadShortFloat(-maximumSpeed, maximumSpeed),
                y: packetReader.ReadShortFloat(-maximumSpeed, maximumSpeed),
                z: packetReader.ReadShortFloat(-maximumSpeed, maximumSpeed));
        }

        /// <summary>
        /// Writes a vector3 to a packetWriter, with loss of precision.
        /// Each axis ranges from -maximumAngularSpeed to maximumAngularSpeed.
        /// </summary>
        public static void WriteAngularVelocity(this PacketWriter packetWriter, Vector3 angularVelocity)
        {
            packetWriter.WriteShortFloat(angularVelocity.X, -maximumAngularSpeed, maximumAngularSpeed);
            packetWriter.WriteShortFloat(angularVelocity.Y, -maximumAngularSpeed, maximumAngularSpeed);
            packetWriter.WriteShortFloat(angularVelocity.Z, -maximumAngularSpeed, maximumAngularSpeed);
        }

        /// <summary>
        /// Reads a vector3 from a packetreader, with loss of precision.
        /// Each axis ranges from -maximumAngularSpeed to maximumAngularSpeed.
        /// </summary>
        public static Vector3 ReadAngularVelocity(this PacketReader packetReader)
        {
            return new Vector3(
                x: packetReader.ReadShortFloat(-maximumAngularSpeed, maximumAngularSpeed),
                y: packetReader.ReadShortFloat(-maximumAngularSpeed, maximumAngularSpeed),
                z: packetReader.ReadShortFloat(-maximumAngularSpeed, maximumAngularSpeed));
        }

        /// <summary>
        /// Writes a vector3 to a packetWriter, with loss of precision; assumes the normal is normalized.
        /// X and Z range from -1 to 1.
        /// </summary>
        public static void WriteNormal(this PacketWriter packetWriter, Vector3 normal)
        {
            // Only X, Z and the sign of Y are sent; Y is rebuilt from unit length on read.
            packetWriter.WriteShortFloat(normal.X, -1, 1);
            packetWriter.WriteShortFloat(normal.Z, -1, 1);
            packetWriter.Write(normal.Y > 0);
        }

        /// <summary>
        /// Reads a vector3 from a packetreader, with loss of precision; assumes the normal is normalized.
        /// X and Z range from -1 to 1.
        /// </summary>
        public static Vector3 ReadNormal(this PacketReader packetReader)
        {
            Vector3 normal = default(Vector3);
            normal.X = packetReader.ReadShortFloat(-1, 1);
            normal.Z = packetReader.ReadShortFloat(-1, 1);
            bool sign = packetReader.ReadBoolean();
            // Quantisation can push X² + Z² to 1 or just past it; Y then stays 0.
            float magnitudeSq = 1 - (normal.X * normal.X + normal.Z * normal.Z);
            if (magnitudeSq > 0)
            {
                if (sign)
                    normal.Y = (float)Math.Sqrt(magnitudeSq);
                else
                    normal.Y = -(float)Math.Sqrt(magnitudeSq);
            }

            return normal;
        }

        /// <summary>
        /// Writes a unit quaternion to a bit stream.
        /// Assumes the quaternion is normalized.
        /// </summary>
        public static void WriteCompressedQuaternion(this PacketWriter packetWriter, Quaternion quat)
        {
            // W is rebuilt from unit length on read, so only its sign is sent. W equal to 0 is
            // sent as false.
            packetWriter.WriteShortFloat(quat.X, -1f, 1f);
            packetWriter.WriteShortFloat(quat.Y, -1f, 1f);
            packetWriter.WriteShortFloat(quat.Z, -1f, 1f);
            packetWriter.Write(quat.W > 0);
        }

        /// <summary>
        /// Reads a unit quaternion from a bit stream.
        /// Assumes the quaternion is normalized.
        /// </summary>
        public static Quaternion ReadCompressedQuaternion(this PacketReader packetReader)
        {
            Quaternion quat = default(Quaternion);
            quat.X = packetReader.ReadShortFloat(-1, 1);
            quat.Y = packetReader.ReadShortFloat(-1, 1);
            quat.Z = packetReader.ReadShortFloat(-1, 1);
            bool sign = packetReader.ReadBoolean();
            // If rounding leaves no room for W, W stays 0.
            float magnitudeSq = 1 - (quat.X *quat.X + quat.Y *quat.Y + quat.Z * quat.Z);
            if (magnitudeSq > 0f)
            {
                if (sign)
                    quat.W = (float)Math.Sqrt(magnitudeSq);
                else
                    quat.W = -(float)Math.Sqrt(magnitudeSq);
            }

            return quat;
        }

        /// <summary>
        /// Sends a player as a one-byte id; a null player is sent as 0.
        /// </summary>
        public static void Write(this PacketWriter packetWriter, Player player)
        {
            if (player != null)
            {
                packetWriter.Write(ComponentBase<NetworkManager>.Instance.GetPlayerId(player));
            }
            else
            {
                packetWriter.Write((byte)0);
            }
        }

        public static Player ReadPlayer(this PacketReader packetReader)
        {
            // Every id, including 0, is resolved through FindPlayerById.
            return ComponentBase<NetworkManager>.Instance.FindPlayerById(packetReader.ReadByte());
        }
        #endregion

    }
}
