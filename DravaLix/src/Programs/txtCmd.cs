namespace Programs
{
    /// <summary>
    /// One row of the legacy text editor grid (TextEditFileHandler). The public properties are the
    /// grid columns in this order: Nr, Cmd, X, Y, Z, A, B, C, E1, E2, E3, vel, acc, smooth,
    /// condition, Description; the syntax check colours the cells by these indices. The nesting
    /// depth is a field, so it is not bound as a column.
    /// </summary>
    public class txtCmd
    {
        /// <summary>
        /// nesting depth of the command (loops, ifs), used for indentation
        /// </summary>
        public int depth;

        public int Nr { get; set; }
        public string Cmd { get; set; } = "";
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Z { get; set; } = "";
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public string C { get; set; } = "";
        public string E1 { get; set; } = "";
        public string E2 { get; set; } = "";
        public string E3 { get; set; } = "";
        public string vel { get; set; } = "";
        public string acc { get; set; } = "";
        public string smooth { get; set; } = "";
        public string condition { get; set; } = "";
        public string Description { get; set; } = "";

        public txtCmd()
        {
        }

        /// <summary>
        /// copy constructor, used by the undo snapshots (MementoTE)
        /// </summary>
        public txtCmd(txtCmd other)
        {
            depth = other.depth;
            Nr = other.Nr;
            Cmd = other.Cmd;
            X = other.X;
            Y = other.Y;
            Z = other.Z;
            A = other.A;
            B = other.B;
            C = other.C;
            E1 = other.E1;
            E2 = other.E2;
            E3 = other.E3;
            vel = other.vel;
            acc = other.acc;
            smooth = other.smooth;
            condition = other.condition;
            Description = other.Description;
        }
    }
}
