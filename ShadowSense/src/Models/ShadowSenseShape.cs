/*
 * Holds a shape's type, state, size, rotation, transparency, touch point and vertex list, with a
 * deep Clone and a one-line text form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace ShadowSense.Models
{
    public class ShadowSenseShape
    {
        public ShapeType Type { get; set; }
        public ShapeState State { get; set; } 
        public int Id { get; set; }
        public int VertexCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Diagonal { get; set; }
        public List<Point> Vertices { get; set; }
        public Point TouchPoint { get; set; }
        public int Rotation { get; set; }
        public int Transparency { get; set; }

        public int SyncId { get; set; }
        public int Tick { get; set; }

        public ShadowSenseShape() { }
        /// <summary>
        /// Sets every field except SyncId and Tick, which stay 0. The points list is stored as
        /// given, and VertexCount comes from count without being checked against points.Count.
        /// </summary>
        public ShadowSenseShape(int id, ShapeType type, ShapeState state,  int count, int width, int height, int diagonal, List<Point> points, Point touchpoint, int rotation, int transparency )
        {
            Id = id;
            Type = type;
            State = state;
            VertexCount = count;
            Width = width;
            Height = height;
            Vertices = points;
            TouchPoint = touchpoint;
            Diagonal = diagonal;
            Rotation = rotation;
            Transparency = transparency;
        }

        /// <summary>
        /// Vertices is copied into a new list of new Points, so editing the clone's list leaves the
        /// original untouched; Point is a struct, so TouchPoint copies by value. This throws
        /// NullReferenceException if Vertices is null, as it is after the parameterless
        /// constructor.
        /// </summary>
        public ShadowSenseShape Clone()
        {
            return new ShadowSenseShape()
            {
                Id = this.Id,
                Type = this.Type,
                State = this.State,
                VertexCount = this.VertexCount,
                Width = this.Width,
                Height = this.Height,
                Diagonal = this.Diagonal,
                TouchPoint = this.TouchPoint,
                Vertices = this.Vertices.ConvertAll(point => new Point(point.X, point.Y)),
                Rotation = this.Rotation,
                Transparency = this.Transparency,
                SyncId = this.SyncId,
                Tick = this.Tick
            };
        }

        /// <summary>
        /// Prints VertexCount and then every actual vertex, so the two can disagree. Diagonal,
        /// State, SyncId and Tick are left out, and a null Vertices throws here.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(String.Format("Shape ID={0} Vertices:{1} Width={2} Height={3} Type={4} Rotation={5} Transparency={6} ", Id, VertexCount, Width, Height, Type, Rotation, Transparency));
            foreach (Point vertex in Vertices)
            {
                sb.Append(String.Format(" Vertex:  X: {0} Y:{1}", vertex.X, vertex.Y));
            }

            return sb.ToString();
        }
    }
}
