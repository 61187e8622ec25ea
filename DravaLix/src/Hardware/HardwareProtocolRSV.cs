/*
 * Polls a controller over TCP for six joint values and hands them out through the HardwareProtocol
 * interface. readLoop takes the instance as its context and, until flagStopRequest is set,
 * repeatedly sends a fixed XML readSymbolValue request on serverStream and reads the reply. It
 * parses the first "value" element into space-separated tokens and stores tokens 13 to 18 in
 * jointValues, which GetJoints copies to callers. Connect and SetJoints do nothing, the error
 * getters return empty strings, and GetMotorEnabled reports false.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Net.Sockets;
using System.IO;


namespace Hardware
{
	public class HardwareProtocolRSV : HardwareProtocol
	{
		#region variables

		public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private string RobotName;
		private string RobotType;
		/// <summary>
		/// Six slots written by readLoop and copied out by GetJoints.
		/// </summary>
		private	double[] jointValues = new double[6];
		bool flagConnected;
		private TcpClient clientSocket;
		private NetworkStream serverStream;
		/// <summary>
		/// Checked only at the top of each readLoop pass, so a pass already under way finishes its
		/// request and parse first.
		/// </summary>
		private bool flagStopRequest;
		#endregion
		#region main
		public override string ProtocolName
		{
			get
			{
				return "IRSV";
			}
		}
		public HardwareProtocolRSV () : base()  {
		}
		#endregion

		/// <summary>
		/// Static with an Object parameter so it can be handed the instance as a context object;
		/// every step blocks on the stream.
		/// </summary>
		private static void readLoop(Object Context)
		{
			
			HardwareProtocolRSV parent = (HardwareProtocolRSV)Context;
			while (!parent.flagStopRequest)
			{
				byte[] outStream = System.Text.Encoding.ASCII.GetBytes("<RSVCMD><clientStamp>123</clientStamp><symbolApi><readSymbolValue><name>_PACTPOS</name></readSymbolValue></symbolApi></RSVCMD>");
				parent.serverStream.Write(outStream, 0, outStream.Length);
				parent.serverStream.Flush();
				var inStream = new byte[10025];
				// The count passed is the socket's receive buffer size, so it must not exceed the
				// 10025-byte array or Read throws; the whole reply is expected to arrive in this
				// one Read.
				parent.serverStream.Read(inStream, 0, parent.clientSocket.ReceiveBufferSize);
				string returndata = System.Text.Encoding.ASCII.GetString(inStream);
				XmlReader xmlReader = XmlReader.Create(new StringReader(System.Text.Encoding.ASCII.GetString(inStream)));
				parent.serverStream.Flush();
				xmlReader.ReadToFollowing("value");
				// RemoveEmptyEntries keeps runs of spaces from creating empty tokens, so "a  b"
				// gives two tokens and the fixed indices below stay aligned.
				String[] values = xmlReader.ReadElementContentAsString().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
				// Fewer than 19 tokens throws here and ends the loop; the invariant culture makes
				// '.' the decimal separator whatever the machine locale.
				parent.jointValues[0] = double.Parse(values[13], System.Globalization.CultureInfo.InvariantCulture);
				parent.jointValues[1] = double.Parse(values[14], System.Globalization.CultureInfo.InvariantCulture);
				parent.jointValues[2] = double.Parse(values[15], System.Globalization.CultureInfo.InvariantCulture);
				parent.jointValues[3] = double.Parse(values[16], System.Globalization.CultureInfo.InvariantCulture);
				parent.jointValues[4] = double.Parse(values[17], System.Globalization.CultureInfo.InvariantCulture);
				parent.jointValues[5] = double.Parse(values[18], System.Globalization.CultureInfo.InvariantCulture);
				xmlReader.Close();
			}
		}
		#region interface

		/// <summary>
		/// Records the names and sets nrOfJoints to 0, so GetDigitalIO reports 0 afterwards.
		/// </summary>
		public override void Init( string name, string type, string filename )
		{
			RobotName = name;
			RobotType = type;
			nrOfJoints = 0;

			try
			{
				log.InfoFormat("Robot ini for RSV done");
			}
			catch( Exception e )
			{
				log.ErrorFormat( "Could not read robot ini file - using standard values ({0})", e.Message );
			}
		}

		public override void Connect()
		{
		}

		public override void Disconnect( bool bJoin )
		{
			// Does nothing if no client was created.
			clientSocket?.Close();
		}

		public override string GetErrorShort()
		{
			string ec="";
			string ecs="";

			GetError(ref ec, ref ecs);

			return ecs;
		}

		public override string GetError()
		{
			string ec="";
			string ecs="";

			GetError(ref ec, ref ecs);

			return ec;

		}

		public override void GetError( ref string ec, ref string ecs )
		{
			string errorcode="";
			string errorcodeshort="";

			ec = errorcode;
			ecs = errorcodeshort;
		}

		public override bool GetMotorEnabled()
		{
			return false;
		}
		
		/// <summary>
		/// Copies exactly six values, so the caller's array needs at least six elements.
		/// </summary>
		public override void GetJoints( ref double[] jointValues )
		{
			for( int i=0; i<6; i++ )
			{
				jointValues[i] = this.jointValues[i];
			}
		}


		public override void SetJoints( DataTypes.RobotState rs )
		{
		}

		public override double GetFrequency()
		{
			return 0;
		}

		public override bool GetConnectionStatus()
		{
			return flagConnected;
		}

		public override void SetIO( int joint, int which, bool state )
		{
           GetConnectionStatus();
		}

		/// <summary>
		/// Gives 0 unless at least one joint is configured, otherwise the DIn value of the first
		/// joint.
		/// </summary>
		public void GetDigitalIO( ref int DInBase )
		{
			DInBase = 0;

			if ( nrOfJoints > 0 )
			{
				DInBase = joints[0].DIn;
			}
		}

        #endregion
    }
}
