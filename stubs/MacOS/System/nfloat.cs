// Stand-in for System.nfloat of the Apple bindings: a floating-point value held as a double.
namespace System
{
    public readonly struct nfloat
    {
        private readonly double value;

        public nfloat(double value)
        {
            this.value = value;
        }

        /// <summary>
        /// A double converts to nfloat implicitly and back only explicitly, which is the reverse of
        /// the Apple type.
        /// </summary>
        public static implicit operator nfloat(double value) => new nfloat(value);

        public static explicit operator double(nfloat value) => value.value;

        public static nfloat operator +(nfloat a, nfloat b) => a.value + b.value;

        public static nfloat operator -(nfloat a, nfloat b) => a.value - b.value;

        public static nfloat operator *(nfloat a, nfloat b) => a.value * b.value;

        public static nfloat operator /(nfloat a, nfloat b) => a.value / b.value;

        public override string ToString() => value.ToString();
    }
}
