/*
 * Builds two instances from AlroRix.GetNewInstance and sets string values on the first, including
 * IdMovil, latitude, longitude and speed, then prints its Serialize output. It then prints the
 * second instance's CurrentStan and Serialize output, with only IdMovil set on it.
 */
using System;

namespace Ejemplo
{
	public class Program
	{
		public static void Main()
		{
			AlroRix.AlroRix reporte = AlroRix.AlroRix.GetNewInstance();
			reporte.IdMovil = "17";
			reporte.Latitud = "-34.6037";
			reporte.Longitud = "-58,3816";
			reporte.Velocidad = "85";
			reporte.Rumbo = "270";
			reporte.EstadoEntradasDigitales = "200";
			reporte.EstadoSalidasDigitales = "5";
			reporte.SatelitesDisponibles = "8";
			reporte.NivelDeSeñal = "21";
			Console.WriteLine(reporte.Serialize());

			AlroRix.AlroRix siguiente = AlroRix.AlroRix.GetNewInstance();
			siguiente.IdMovil = "17";
			Console.WriteLine("STAN " + siguiente.CurrentStan);
			Console.WriteLine(siguiente.Serialize());
		}
	}
}
