/*
 * Loads a grid of 3D deviation vectors from an XML file and returns a bilinearly interpolated
 * deviation for any X/Y position. Init must run before GetDeviation. It sizes the grid from a
 * Dimension element and fills cells from DataSet elements. GetDeviation turns the position into
 * fractional grid indices, blends the four surrounding cells and multiplies the result by a scale
 * factor that grows a little on every call.
 */
using System;
using System.Reflection;
using DataTypes;
using System.Xml;
using System.Globalization;
using log4net;

namespace Kinematic
{
	public class CartesianOffset
	{
        private static readonly ILog log =
           LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public struct DevTupel
        {
            public Vector3 dev;
        }
		
		int stepsX;
		int stepsY;
        double centerOffsetX;
        double centerOffsetY;
        double gridX=10;
        double gridY=10;
        public double scale = 0;
        int cntLow;
		
		DevTupel[,] data;
		
		
		public CartesianOffset()
		{
            cntLow = 0;
            scale = 0.0;
        }


        public void Init(string filename)
		{
            log.InfoFormat("Initing cartesian offset from {0}", filename);
			int i = 0;

            scale = 0.0;
            
			try{
				// the deviation grid CartOffset.xml lies beside the robot file
				XmlTextReader textReader = new XmlTextReader(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename), "CartOffset.xml"));

		        textReader.MoveToContent();
		        
		        while (textReader.Read())
		        {
					if (textReader.NodeType == XmlNodeType.Element)
					{
						if (textReader.Name == "Dimension")
						{
							
                            // Dimension must come before any DataSet, since it allocates data. A
                            // DataSet read earlier throws, and the catch below ends the load.
                            stepsX = int.Parse(textReader.GetAttribute("StepsX"));
                            stepsY = int.Parse(textReader.GetAttribute("StepsY"));
                            gridX =double.Parse(textReader.GetAttribute("GridX"),CultureInfo.InvariantCulture);
                            gridY = double.Parse(textReader.GetAttribute("GridY"), CultureInfo.InvariantCulture);
                            
							data = new DevTupel[stepsX,stepsY];
                            // Centers the grid on the origin. For example, stepsX=5 and gridX=10
                            // give 20, so cells cover X from -20 to 20.
                            centerOffsetX =  ((stepsX-1) * gridX) / 2;
                            centerOffsetY = ((stepsY-1) * gridY) / 2;	
						}
						
						
						if (textReader.Name == "DataSet")
						{
							int dataX = int.Parse(textReader.GetAttribute("IndexX"));
							int dataY = int.Parse(textReader.GetAttribute("IndexY"));
							
                            data[dataX,dataY].dev = new Vector3();
                             data[dataX, dataY].dev.x=float.Parse(textReader.GetAttribute("DevX"),CultureInfo.InvariantCulture);
                             data[dataX,dataY].dev.y = float.Parse(textReader.GetAttribute("DevY"), CultureInfo.InvariantCulture);
							 data[dataX,dataY].dev.z = float.Parse(textReader.GetAttribute("DevZ"), CultureInfo.InvariantCulture);
							

                            i++;
                            
                        }
						
					}
		        }
				
				textReader.Close();
                log.InfoFormat("Cartesian offset read ({0} data sets)", i);
			}
			catch(Exception e) {
                // A failed read is only logged, so cells loaded before the error stay in place.
                log.ErrorFormat("Could not read cartesian offset file ({0})", e.Message);
            }
			
		}
		
		
		public Vector3 GetDeviation(Vector3 pos)
		{
		
             cntLow++;

            // Fades the correction in by adding 0.1 per call, reaching about 100 (full strength)
            // after roughly 1000 calls. Init sets it back to zero.
            if(scale<100) scale+=0.1;

            Vector3 dev=new Vector3();
			try{
		        double xCor = (pos.x + centerOffsetX)/gridX;
                // floorX holds the upper index (Ceiling) and ceilingX the lower (Floor). Both are
                // clamped to the grid.
                double floorX = Math.Ceiling(xCor);  
                double ceilingX = Math.Floor(xCor);
                if(ceilingX<0) ceilingX=0;
                if(floorX<0) floorX=0;
                if(ceilingX>stepsX-1) ceilingX=stepsX-1;
                if(floorX>stepsX-1) floorX=stepsX-1;

                double yCor = (pos.y + centerOffsetY)/gridY;
                double floorY = Math.Ceiling(yCor);  
                double ceilingY = Math.Floor(yCor);
                if(ceilingY<0) ceilingY=0;
                if(floorY<0) floorY=0;
                if(ceilingY>stepsY-1) ceilingY=stepsY-1;
                if(floorY>stepsY-1) floorY=stepsY-1;

                // Gives the weight of the lower X cell, equal to upper index minus xCor. With
                // centerOffsetX=20, gridX=10 and pos.x=3, xCor=2.3 and the weight is 0.7, giving
                // 0.7·cell2+0.3·cell3. Outside the grid both indices clamp to the same cell, so
                // the weights still sum to 1.
                double xKoeff = ((floorX*gridX)-centerOffsetX-pos.x)/gridX;
                Vector3 dX1=xKoeff*data[(int)ceilingX,(int)ceilingY].dev+(1-xKoeff)*data[(int)floorX,(int)ceilingY].dev;
     			Vector3 dX2=xKoeff*data[(int)ceilingX,(int)floorY].dev+(1-xKoeff)*data[(int)floorX,(int)floorY].dev;

                double yKoeff = ((floorY*gridY)-centerOffsetY-pos.y)/gridY;
     			Vector3 dY=yKoeff*dX1+(1-yKoeff)*dX2;

                dY=(scale/100)*dY;

                dev=new Vector3(dY);

                if(cntLow>=10){
                   cntLow=0;
                }
               
            }
			catch(Exception) {
			}
			return dev;
		}
	}
}
