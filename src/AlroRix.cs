/*
 * Builds fixed-layout text report frames that start with ">RCQ", carry a sequence number and a
 * station id, and end with a checksum and "<", with NUnit tests that pin the exact output. Each
 * report comes from GetNewInstance, which stamps it with the next sequence number and the creation
 * time. Property setters then clean or range-check the values. Serialize pads, truncates or
 * defaults each field, appends the XOR checksum from Crc, and may be called again after more
 * setters run.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;

using NUnit.Framework;

namespace AlroRix
{
	public class AlroRix
	{
		/// <summary>
		/// Shared counter for all instances, read and advanced only inside the lock on Lock.
		/// </summary>
		private static int Stan=0;
		/// <summary>
		/// This instance's sequence number, always in 0..0xFFFF, printed as four uppercase hex
		/// digits.
		/// </summary>
		int _Stan;
		private static object Lock = new object();
		
		#region campos privados
		private DateTime _FechaHora;
		private string _Latitud;
		private string _Longitud;
		private string _Velocidad;
		private string _Reporte;
		private string _Rumbo;
		private string _EstadoEntradasDigitales;
		private string _EstadoSalidasDigitales;
		private string _TensionDeBateria;
		private string _Odometro;
		private string _EstadoPowerGPS;
		private string _GPSFixMode;
		private string _PDOP;
		private string _SatelitesDisponibles;
		private string _SegundosUltimaPosicionOk;
		private string _EstadoPowerModemCelular;
		private string _EstadoRegistroGSM;
		private string _NivelDeSeñal;
		private string _IdMovil;
		#endregion
		public static AlroRix GetNewInstance()
		{
			AlroRix result;
			lock(Lock){
				// The mask wraps the number, so after 0xFFFF comes 0000. The lock makes each call
				// take a distinct counter value, so any 65536 consecutive calls yield each
				// four-digit value exactly once.
				result = new AlroRix(Stan++ & 0xFFFF);
			}
			return result;
		}
		private AlroRix(int stanParam)
		{
			_Stan = stanParam;
			// The frame time is fixed when the instance is created, not when Serialize runs.
			_FechaHora = DateTime.Now;
		}
		
		public string Serialize()
		{

			// Padded fields keep the leftmost characters when too long, so Rumbo "1234" becomes
			// "123" and Odometro "123456789" becomes "12345678". Unset fields take defaults here:
			// "FF" inputs, "909" battery and "99" signal. Latitude, longitude and id are emitted
			// as stored, so unset ones add nothing.
			string result=">RCQ"+(string.IsNullOrEmpty(_Reporte)?"00":_Reporte.PadLeft(2,'0').Substring(0,2))+_FechaHora.ToString("ddMMyyHHmmss")+_Latitud+_Longitud+(string.IsNullOrEmpty(_Velocidad)?"000":_Velocidad.PadLeft(3,'0').Substring(0,3))+(string.IsNullOrEmpty(_Rumbo)?"000":_Rumbo.PadLeft(3,'0').Substring(0,3))+(string.IsNullOrEmpty(_EstadoEntradasDigitales)?"FF":_EstadoEntradasDigitales.PadLeft(2,'0').Substring(0,2))+(string.IsNullOrEmpty(_EstadoSalidasDigitales)?"00":_EstadoSalidasDigitales.PadLeft(2,'0').Substring(0,2))+(string.IsNullOrEmpty(_TensionDeBateria)?"909":_TensionDeBateria.PadLeft(3,'0').Substring(0,3))+(string.IsNullOrEmpty(_Odometro)?"00000000":_Odometro.PadLeft(8,'0').Substring(0,8))+(string.IsNullOrEmpty(_EstadoPowerGPS)?"1":_EstadoPowerGPS)+(string.IsNullOrEmpty(_GPSFixMode)?"2":_GPSFixMode)+(string.IsNullOrEmpty(_PDOP)?"00":_PDOP)+(string.IsNullOrEmpty(_SatelitesDisponibles)?"03":_SatelitesDisponibles)+(string.IsNullOrEmpty(_SegundosUltimaPosicionOk)?"0000":_SegundosUltimaPosicionOk)+(string.IsNullOrEmpty(_EstadoPowerModemCelular)?"1":_EstadoPowerModemCelular)+(string.IsNullOrEmpty(_EstadoRegistroGSM)?"1":_EstadoRegistroGSM)+(string.IsNullOrEmpty(_NivelDeSeñal)?"99":_NivelDeSeñal)+";#"+_Stan.ToString("X4")+";ID="+_IdMovil+";*";
			// The checksum covers everything from ">" through the "*" and is followed by the
			// closing "<".
			return result+Crc(result)+"<";
		}

		/// <summary>
		/// XORs every byte of the text and prints the result in decimal, padded to two digits. A
		/// value from 100 to 255 gives three digits.
		/// </summary>
		private string Crc(string trama)
		{
			byte crc = 0;
			foreach (var b in Encoding.Default.GetBytes(trama))
				crc ^= b;
			return crc.ToString().PadLeft(2,'0');
		}
		public string CurrentStan{
			get{
				// Same "X4" form that Serialize writes after ";#", so callers can match a frame to
				// its instance.
				return _Stan.ToString("X4");
			}
		}
		public string IdMovil{
			set{
				// Pads on the left and keeps the first four characters: "7" gives "0007" and
				// "12345" gives "1234".
				_IdMovil = value.PadLeft(4,'0').Substring(0,4);
			}
		}
		public string Latitud{
			set{
				// Removes only the first '.' and the first ',', so "-34.6037" becomes "-346037".
				// The length is not fixed.
				if(value.Contains("."))
					value=value.Remove(value.IndexOf('.'))+value.Substring(value.IndexOf('.')+1);
				if(value.Contains(","))
					value=value.Remove(value.IndexOf(','))+value.Substring(value.IndexOf(',')+1);
				_Latitud = value;
			}
		}
		public string Longitud{
			set{
				if(value.Contains("."))
					value=value.Remove(value.IndexOf('.'))+value.Substring(value.IndexOf('.')+1);
				if(value.Contains(","))
					value=value.Remove(value.IndexOf(','))+value.Substring(value.IndexOf(',')+1);
				_Longitud = value;
			}
		}
		public string Velocidad{set{_Velocidad = value;}}
		public string Reporte{set{_Reporte = value;}}
		public string Rumbo{set{_Rumbo = value;}}
		public string EstadoEntradasDigitales{
			set{
				// Valid input is 0..255 and is stored as two hex digits, so "200" becomes "C8".
				// Anything unparsable or out of range becomes 255, which is "FF".
				int input = 255;
				if(!int.TryParse(value, out input))
					input = 255;
				else if(input<0 || input>255)
					input = 255;
				_EstadoEntradasDigitales = input.ToString("X2").PadLeft(2,'0');
			}
		}
		public string EstadoSalidasDigitales{
			set{
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 0;
				else if(input<0 || input>255)
					input = 0;
				_EstadoSalidasDigitales = input.ToString("X2").PadLeft(2,'0');
			}
		}
		public string TensionDeBateria{set{_TensionDeBateria=value;}}
		public string Odometro{set{_Odometro=value;}}
		public string EstadoPowerGPS{
			set{
				// Only 0 or 1 is kept. Other input stores 1, the same as the Serialize default.
				// The modem setter follows the same rule, and the GSM setter allows 0..5.
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 1;
				else if(input<0 || input>1)
					input = 1;
				_EstadoPowerGPS = input.ToString();
			}
		}
		public string EstadoPowerModemCelular{
			set{
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 1;
				else if(input<0 || input>1)
					input = 1;
				_EstadoPowerModemCelular = input.ToString();
			}
		}
		public string EstadoRegistroGSM{
			set{
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 1;
				else if(input<0 || input>5)
					input = 1;
				_EstadoRegistroGSM = input.ToString();
			}
		}
		public string GPSFixMode{
			set{
				// Only 2 or 3 is kept, and anything else falls back to 2.
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 2;
				else if(input<2 || input>3)
					input = 2;
				_GPSFixMode = input.ToString();
			}
		}
		public string PDOP{
			set{
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 0;
				else if(input<0 || input>50)
					input = 0;
				_PDOP = input.ToString().PadLeft(2,'0');
			}
		}
		public string SatelitesDisponibles{
			set{
				// Out-of-range input stores 3, so the field never goes below three satellites.
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 3;
				else if(input<3 || input>24)
					input = 3;
				_SatelitesDisponibles = input.ToString().PadLeft(2,'0');
			}
		}
		public string SegundosUltimaPosicionOk{
			set{
				int input = 0;
				if(!int.TryParse(value, out input))
					input = 0;
				else if(input<0 || input>9999)
					input = 0;
				_SegundosUltimaPosicionOk = input.ToString().PadLeft(4,'0');
			}
		}		
		public string NivelDeSeñal{
			set{
				int input = 0;
				// Invalid input stores "00" here, while a signal level that is never set
				// serializes as "99".
				if(!int.TryParse(value, out input))
					input = 0;
				else if(input<0 || input>32)
					input = 0;
				_NivelDeSeñal = input.ToString().PadLeft(2,'0');
			}
		}
		
	}
	
	
	/// <summary>
	/// The expected strings below trace each field through the setters and Serialize.
	/// </summary>
	[TestFixture]
	public class AlroRixTest
	{
		public AlroRixTest()
		{
			
		}

		[Test]
		public void NumeraCadaReporte()
		{
			AlroRix primero = AlroRix.GetNewInstance();
			AlroRix segundo = AlroRix.GetNewInstance();
			// The modulo accepts the wrap from FFFF to 0000 between two calls.
			Assert.That(Convert.ToInt32(segundo.CurrentStan,16), Is.EqualTo((Convert.ToInt32(primero.CurrentStan,16)+1)%0x10000));
			Assert.That(segundo.CurrentStan, Does.Match("^[0-9A-F]{4}$"));
			Assert.That(segundo.Serialize(), Does.Contain(";#"+segundo.CurrentStan+";"));
			ConcurrentBag<string> stans = new ConcurrentBag<string>();
			// 0x10000 parallel calls take consecutive counter values under the lock, so all
			// four-digit codes must appear once each.
			Parallel.For(0, 0x10000, i => stans.Add(AlroRix.GetNewInstance().CurrentStan));
			Assert.That(stans, Is.Unique);
			Assert.That(stans, Has.All.Match("^[0-9A-F]{4}$"));
		}

		[Test]
		public void SerializaUnReporteCompleto()
		{
			AlroRix reporte = AlroRix.GetNewInstance();
			reporte.Reporte = "1";
			reporte.IdMovil = "7";
			reporte.Latitud = "-34.6037";
			reporte.Longitud = "-58,3816";
			reporte.Velocidad = "85";
			reporte.Rumbo = "1234";
			reporte.EstadoEntradasDigitales = "200";
			reporte.EstadoSalidasDigitales = "5";
			reporte.TensionDeBateria = "12";
			reporte.Odometro = "123456789";
			reporte.EstadoPowerGPS = "0";
			reporte.GPSFixMode = "3";
			reporte.PDOP = "12";
			reporte.SatelitesDisponibles = "8";
			reporte.SegundosUltimaPosicionOk = "15";
			reporte.EstadoPowerModemCelular = "0";
			reporte.EstadoRegistroGSM = "5";
			reporte.NivelDeSeñal = "7";
			string trama = reporte.Serialize();
			Assert.That(trama.Substring(0,6), Is.EqualTo(">RCQ01"));
			// Offset 18 skips ">RCQ01" and the 12-digit timestamp. It expects "085", "123", "C8",
			// "05", "012", "12345678", then "0", "3", "12", "08", "0015", "0", "5" and "07".
			Assert.That(trama.Substring(18), Does.StartWith("-346037-583816085123C8050121234567803120800150507;#"+reporte.CurrentStan+";ID=0007;*"));
			reporte.IdMovil = "12345";
			Assert.That(reporte.Serialize(), Does.Contain(";ID=1234;*"));
		}

		[TestCase("abc")]
		[TestCase("-1")]
		public void LosCamposConRangoVuelvenASuValorPorDefecto(string valor)
		{
			AlroRix reporte = AlroRix.GetNewInstance();
			reporte.EstadoEntradasDigitales = valor;
			reporte.EstadoSalidasDigitales = valor;
			reporte.EstadoPowerGPS = valor;
			reporte.GPSFixMode = valor;
			reporte.PDOP = valor;
			reporte.SatelitesDisponibles = valor;
			reporte.SegundosUltimaPosicionOk = valor;
			reporte.EstadoPowerModemCelular = valor;
			reporte.EstadoRegistroGSM = valor;
			reporte.NivelDeSeñal = valor;
			// With empty latitude and longitude, every ranged field shows its fallback, and the
			// signal ends as "00" instead of "99".
			Assert.That(reporte.Serialize().Substring(18), Does.StartWith("000000FF009090000000012000300001100;#"));
		}

		[Test]
		public void SerializaLosValoresPorDefecto()
		{
			// Reading the time before and after creation lets the test pass when the second
			// changes in between.
			string antes = DateTime.Now.ToString("ddMMyyHHmmss");
			AlroRix reporte = AlroRix.GetNewInstance();
			string despues = DateTime.Now.ToString("ddMMyyHHmmss");
			string trama = reporte.Serialize();
			Assert.That(trama.Substring(0,6), Is.EqualTo(">RCQ00"));
			Assert.That(trama.Substring(6,12), Is.EqualTo(antes).Or.EqualTo(despues));
			Assert.That(trama.Substring(18), Does.StartWith("000000FF009090000000012000300001199;#"+reporte.CurrentStan+";ID=;*"));
			int fin = trama.IndexOf('*')+1;
			byte crc = 0;
			// Recomputes the checksum over ASCII bytes up to and including '*', and checks it
			// against the text before "<".
			foreach (byte b in Encoding.ASCII.GetBytes(trama.Substring(0,fin)))
				crc ^= b;
			Assert.That(trama.Substring(fin), Is.EqualTo(crc.ToString().PadLeft(2,'0')+"<"));
		}
	}

	
}
