/*
 * Holds a width and height whose constructor and setters both throw on a negative value, and
 * compares by value with a matching hash and an invariant-culture WxH string.
 */
using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
    [Serializable]
	public struct LfSize : IEquatable<LfSize>
	{
        private int width;
        private int height;

		/// <summary>
		/// Equal to default(LfSize), since both hold zero width and zero height.
		/// </summary>
		public static readonly LfSize Empty = new LfSize(0, 0);        

		public LfSize(int width, int height)
		{
            if (width<0)
                throw new ArgumentOutOfRangeException("width");

            if (height<0)
                throw new ArgumentOutOfRangeException("height");

            this.width = width;
            this.height = height;
		}
					
		public int Width
        {
            get
            {
                return this.width;
            }
            set
            {
                if (value<0)
                    throw new ArgumentOutOfRangeException("value");

                this.width = value;
            }
        }

		public int Height
        {
            get
            {
                return this.height;
            }
            set
            {
                if (value<0)
                    throw new ArgumentOutOfRangeException("value");

                this.height = value;
            }
        }

        public static bool operator ==(LfSize sz1, LfSize sz2)
        {
            return sz1.width == sz2.width && sz1.height == sz2.height;
        }

        public static bool operator !=(LfSize sz1, LfSize sz2)
        {
            return sz1.width != sz2.width || sz1.height != sz2.height;
        }

        public bool Equals(LfSize other)
        {
            return (this == other);
        }

        public override bool Equals(object obj)
        {
			// A boxed LfSize compares by value; null or any other type gives false.
			if (!(obj is LfSize))
				return false;

			return this == (LfSize)obj;
		}

        public override int GetHashCode()
        {
            // Shifting height eight bits keeps swapped sizes apart: 3x2 gives 3 ^ 512 = 515, while
            // 2x3 gives 2 ^ 768 = 770.
            return this.width ^ (this.height << 8);
        }

        public override string ToString()
        {
            // Width comes first, as in 3x2, and the invariant culture keeps the digits the same
            // under any locale.
            return String.Format(CultureInfo.InvariantCulture, "{0}x{1}", this.width, this.height);
        }
    }
}
