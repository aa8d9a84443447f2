/*
 * Packs a list of firmware records into one byte container and unpacks it again. Serialize writes
 * the packer version 1 and a record count. For each record it then writes a 16-bit length, the
 * UTF-8 version text, a 32-bit hardware id, a 32-bit content length and the content. It pads with
 * zeros to 8192 bytes and puts a 16-byte MD5 of everything after it in front. Deserialize checks
 * that MD5 first, then walks the same layout with a running offset. Integers go through
 * BitConverter, so they use the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FirmwareSerializer
{
	/// <summary>
	/// One record in the container: opaque content bytes, a version string and a hardware id, which
	/// Serialize requires to be unique across the list.
	/// </summary>
	public class Firmware
	{
		public byte[] EncFileContent { get; set; }
		public string Version { get; set; }
		public int HardwareId { get; set; }
		
	}
	
	/// <summary>
	/// FirmwareSerializer предназначен для десериализацции файла с прошивками.
	/// </summary>
	public static class FirmwareSerializer
	{
		/// <summary>
		/// Both directions share this total size: Serialize pads up to it, and Deserialize rejects
		/// any shorter input.
		/// </summary>
		private static readonly int MIN_PACKED_SIZE_V1 = 8192;

		private static readonly int ITEM_MAX_LENGTH = 524288;

		/// <summary>
		/// Upper bound on records per container; on read a count of zero is also rejected.
		/// </summary>
		private static readonly int MAX_ITEM_QUANTITY = 16;

		//ограничениe версии прошивки по размеру
		private static readonly int MAX_DESCRIPTION_LENGTH = 256;

		//десериализация
		public static List<Firmware> Deserialize(byte[] file)
		{
			if (file == null || file.Length < MIN_PACKED_SIZE_V1)
				throw new ArgumentNullException("Файл пуст или несоблюдено требование по минимальной длине файла");
			
			// The first 16 bytes hold the MD5 of everything after them, padding included, so a
			// change to any later byte fails the check.
			var md5CurrentPosition = file.Take(16);
			var currentPosition = 16;

			using (var md5 = MD5.Create())
			{
				if (!md5CurrentPosition.SequenceEqual(
					    md5.ComputeHash(file.Skip(currentPosition).ToArray())))
					throw new ArgumentException("Ошибка hash");
			}

			var version = BitConverter.ToInt32(file, currentPosition); //версия упаковки
			currentPosition += 4;

			if (version != 1)
				throw new ArgumentOutOfRangeException($"Версия упаковки {version} не поддерживается");

			var count = BitConverter.ToInt32(file, currentPosition); //кол-во устройств с ПО
			currentPosition += 4;

			if (count == 0 || count > MAX_ITEM_QUANTITY)
				throw new ArgumentOutOfRangeException($"Вложения отсутствуют или их кол-во превышено");

			List<Firmware> firmwares = new List<Firmware>();
			for (int i = 0; i < count; i++)
			{
				// Offsets must advance in exactly the order Serialize wrote the fields; for
				// version "1.0" the length is 3, the text starts at +2, the hardware id at +5, the
				// content length at +9 and the content at +13.
				var versionLength = BitConverter.ToInt16(file, currentPosition);
				currentPosition += 2;
				if (versionLength > MAX_DESCRIPTION_LENGTH)
					throw new Exception("Превышена длина описания прошивки");
				
				var firmwareVersion = Encoding.UTF8.GetString(file, currentPosition, versionLength);
				currentPosition += versionLength;

				var deviceType = BitConverter.ToInt32(file, currentPosition);
				currentPosition += 4;

				var contentLength = BitConverter.ToInt32(file, currentPosition);
				currentPosition += 4;

				if (contentLength > ITEM_MAX_LENGTH)
					throw new ArgumentOutOfRangeException($"Превышена максимальная длина item содержимого");
				
				byte[] contentEncFile = file.Skip(currentPosition).Take(contentLength).ToArray();
				currentPosition += contentLength;

				Firmware firmware = new Firmware()
				{
					EncFileContent = contentEncFile,
					HardwareId = deviceType,
					Version = firmwareVersion
				};

				firmwares.Add(firmware);
			}

			return firmwares;
		}

		/// <summary>
		/// Сериализация списка бинарников прошивок в файл
		/// </summary>
		public static byte[] Serialize(List<Firmware> firmwares)
		{
			
			if (firmwares == null || firmwares.Count() == 0)
				throw new ArgumentNullException("Перечень прошивок пуст");
			// Distinct over HardwareId: if two records share an id, the whole list is rejected.
			if (firmwares.Select(a => a.HardwareId).Distinct().Count() != firmwares.Count())
				throw new Exception("Перечень прошивок содержит не уникальные по типам устройств");
			if (firmwares.Count() > MAX_ITEM_QUANTITY)
				throw new Exception("Перечень прошивок содержит недопустимое их кол-во");
			
			firmwares.ForEach(f =>
			{
				if (f.EncFileContent == null || f.EncFileContent.Length == 0 ||
				    f.EncFileContent.Length >= ITEM_MAX_LENGTH)
					throw new Exception("Превышена максимальная длина item содержимого или item имеет нулевую длину");

				if (Encoding.UTF8.GetBytes(f.Version).Length > MAX_DESCRIPTION_LENGTH)
					throw new Exception("Превышена длина описания прошивки");
			});
			
			// Each Concat builds a new array holding everything written so far plus the new field.
			byte[] result = new byte[] { };
			//версия упаковщика
			int packerVersion = 1;
			result = result.Concat(BitConverter.GetBytes(packerVersion)).ToArray();
			// кол-во файлов в упаковке
			result = result.Concat(BitConverter.GetBytes(firmwares.Count())).ToArray();
			firmwares.ForEach(f =>
			{
				var versionContent = Encoding.UTF8.GetBytes(f.Version);
				//длина наименования
				result = result.Concat(BitConverter.GetBytes((short)versionContent.Length)).ToArray();
				// натменование
				result = result.Concat(versionContent).ToArray(); 
				//тип устройства
				result = result.Concat(BitConverter.GetBytes(f.HardwareId)).ToArray();
				//длина fileContent
				result = result.Concat(BitConverter.GetBytes(f.EncFileContent.Length)).ToArray();
				// зашифрованный файл
				result = result.Concat(f.EncFileContent).ToArray();
			});
			//дополнение до минимальной длины упаковки (16 байт md5 и содержимое)
			if (16 + result.Length < MIN_PACKED_SIZE_V1)
				result = result.Concat(new byte[MIN_PACKED_SIZE_V1 - 16 - result.Length]).ToArray();

			// The hash covers the padded body and goes in front, matching the 16 bytes Deserialize
			// compares at offset 0.
			using (var md5 = MD5.Create())
			{
				var md5Hash = md5.ComputeHash(result);
				return md5Hash.Concat(result).ToArray();
			}
		}

		/// <summary>
		/// Returns the 32-bit integer at byte offset 4 of the given array, with no hash or length
		/// check.
		/// </summary>
		public static int GetHWEncVersion(byte[] file) => BitConverter.ToInt32(file, 4);
	}
}
