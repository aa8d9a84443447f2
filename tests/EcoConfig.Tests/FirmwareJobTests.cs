using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Eco.Models.Downloader;
using EcoConfig.Stubs;
using FirmwareSerializer;
using Xunit;

namespace EcoConfig.Tests
{
    public class FirmwareJobTests
    {
        /// <summary>
        /// Builds `blocks` × 512 bytes whose value depends on position, seed and block index, so
        /// different tests and different blocks get different bytes.
        /// </summary>
        private static byte[] Image(int blocks, int seed) =>
            Enumerable.Range(0, blocks * 512).Select(i => (byte)(i * 7 + seed + i / 512)).ToArray();

        /// <summary>
        /// Polls the downloader every 5 ms, up to 4000 times, and records a state only when it
        /// differs from the last one recorded. It stops on SUCCESS or ERROR and returns the
        /// recorded sequence.
        /// </summary>
        private static async Task<List<DOWNLOADER_STATE>> Follow(Downloader downloader)
        {
            var states = new List<DOWNLOADER_STATE>();
            for (int i = 0; i < 4000; i++)
            {
                var state = downloader.GetStatus();
                // The `Count` check keeps the first state even when it equals the enum's default,
                // which `LastOrDefault` returns on an empty list.
                if (states.LastOrDefault() != state || states.Count == 0)
                    states.Add(state);
                if (state == DOWNLOADER_STATE.SUCCESS || state == DOWNLOADER_STATE.ERROR)
                    break;
                System.Threading.Thread.Sleep(5);
            }
            return states;
        }

        [Fact]
        public async Task ControllerFirmwareIsLoadedOverLorreren()
        {
            using var c = Controller.TwoHoses();
            var image = Image(24, 1);

            // Arguments are the port, address 1, the image bytes, the baud, the protocol and the
            // password as UTF-8 bytes.
            var downloader = new Downloader(c.PortName, 1, image, Controller.Baud, PROT_TYPE.PROT_LORREREN, System.Text.Encoding.UTF8.GetBytes("123456"));
            var states = await Follow(downloader);

            Assert.Equal(DOWNLOADER_STATE.SUCCESS, states.Last());
            // The first recorded state is skipped, so only the write, verify and success steps
            // that follow it are checked.
            Assert.Equal(new[] { DOWNLOADER_STATE.WRITE, DOWNLOADER_STATE.VERIFY, DOWNLOADER_STATE.SUCCESS }, states.Skip(1));
            Assert.Equal(100, downloader.GetProcess());
            Assert.Equal(image, c.StartedFirmware);
            Assert.True(downloader.GetInfo(out int id, out int hver, out int type));
            Assert.Equal((0x2A01, 16, 1), (id, hver, type));
        }

        [Fact]
        public async Task ControllerFirmwareIsLoadedOverSanki()
        {
            using var c = Controller.TwoHoses();
            var image = Image(3, 2);
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".enc2");
            File.WriteAllBytes(file, image);

            // Over this protocol the image is given as a file path, and address 2 is used.
            var downloader = new Downloader(c.PortName, 2, file, Controller.Baud, PROT_TYPE.SANKI_PROT, System.Text.Encoding.UTF8.GetBytes("123456"));
            var states = await Follow(downloader);
            File.Delete(file);

            Assert.Equal(DOWNLOADER_STATE.SUCCESS, states.Last());
            Assert.Equal(100, downloader.GetProcess());
            Assert.Equal(image, c.StartedFirmware);
        }

        [Fact]
        public async Task ControllerFirmwareWithAWrongPasswordEndsInError()
        {
            using var c = Controller.TwoHoses();

            var downloader = new Downloader(c.PortName, 1, Image(2, 3), Controller.Baud, PROT_TYPE.PROT_LORREREN, System.Text.Encoding.UTF8.GetBytes("654321"));
            var states = await Follow(downloader);

            Assert.Equal(DOWNLOADER_STATE.ERROR, states.Last());
            Assert.Equal("Неверный пароль для этого контроллера", downloader.GetError());
            Assert.Null(c.StartedFirmware);
            Assert.False(c.InLoader);
        }

        [Fact]
        public async Task ControllerFirmwareWithARefusedBlockEndsInError()
        {
            using var c = Controller.TwoHoses();
            c.RefusedBlock = 1;

            var downloader = new Downloader(c.PortName, 1, Image(3, 6), Controller.Baud, PROT_TYPE.PROT_LORREREN, System.Text.Encoding.UTF8.GetBytes("123456"));
            var states = await Follow(downloader);

            Assert.Equal(DOWNLOADER_STATE.ERROR, states.Last());
            // A refused block ends the load before any verify step.
            Assert.DoesNotContain(DOWNLOADER_STATE.VERIFY, states);
            Assert.Equal("Ошибка записи блока", downloader.GetError());
            Assert.Null(c.StartedFirmware);
        }

        [Fact]
        public async Task ControllerFirmwareStartedWithoutAnAnswerEndsInError()
        {
            using var c = Controller.TwoHoses();
            c.StartsSilently = true;

            var downloader = new Downloader(c.PortName, 1, Image(2, 7), Controller.Baud, PROT_TYPE.PROT_LORREREN, System.Text.Encoding.UTF8.GetBytes("123456"));
            var states = await Follow(downloader);

            Assert.Equal(DOWNLOADER_STATE.ERROR, states.Last());
            Assert.NotNull(downloader.GetError());
        }

        [Fact]
        public void FirmwarePackageGivesBackItsFirmwares()
        {
            var firmwares = new List<Firmware>
            {
                new Firmware { Version = "Eco 16.33", HardwareId = 16, EncFileContent = Image(10, 4) },
                new Firmware { Version = "Eco 14.31", HardwareId = 14, EncFileContent = Image(8, 5) },
            };

            // The package keeps the order of the list: each firmware comes back with its version,
            // hardware id and content.
            var package = FirmwareSerializer.FirmwareSerializer.Serialize(firmwares);
            var read = FirmwareSerializer.FirmwareSerializer.Deserialize(package);

            Assert.Equal(new[] { ("Eco 16.33", 16), ("Eco 14.31", 14) }, read.Select(f => (f.Version, f.HardwareId)));
            Assert.Equal(firmwares[1].EncFileContent, read[1].EncFileContent);
            // A one-entry list also round-trips.
            var one = FirmwareSerializer.FirmwareSerializer.Deserialize(FirmwareSerializer.FirmwareSerializer.Serialize(firmwares.Take(1).ToList()));
            Assert.Equal(firmwares[0].EncFileContent, one.Single().EncFileContent);

            package[100] ^= 0xFF;
            // Changing the byte at offset 100 of the package makes `Deserialize` throw
            // `ArgumentException` with the hash error message.
            Assert.Equal("Ошибка hash", Assert.Throws<ArgumentException>(() => FirmwareSerializer.FirmwareSerializer.Deserialize(package)).Message);
        }

        /// <summary>
        /// Fills unit slots 0 and 2 with versions, update counters 3 and 0 and 12-byte UIDs, and
        /// leaves slot 1 empty.
        /// </summary>
        private static StandInController WithUnits()
        {
            var c = Controller.TwoHoses();
            c.Units[0] = new StandInUnit { HwVersion = 0x0102, SwVersion = 0x0A0B, Counter = 3, Uid = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray() };
            c.Units[2] = new StandInUnit { HwVersion = 0x0103, SwVersion = 0x0C0D, Counter = 0, Uid = Enumerable.Range(0xA0, 12).Select(i => (byte)i).ToArray() };
            return c;
        }

        [Fact]
        public async Task ExtensionUnitsAreListedWithTheirVersions()
        {
            using var c = WithUnits();
            using var updater = new EuUpdateFirmwareModel(c.PortName, Controller.Baud);

            var info = await updater.GetEuInfo(1);

            Assert.True(info.res);
            // Only filled slots are listed, with their slot index.
            Assert.Equal(new[] { 0, 2 }, info.info.Select(u => u.Index));
            Assert.Equal((0x0102, 0x0A0B, 3), (info.info[0].HwVersion, info.info[0].SwVersion, info.info[0].UpdateCounter));
            Assert.Equal(c.Units[2].Uid, info.info[1].UID);
        }

        [Fact]
        public async Task ExtensionUnitFirmwareGoesToTheUnitAsked()
        {
            using var c = WithUnits();
            var image = Enumerable.Range(0, 96).Select(i => (byte)(255 - i)).ToArray();
            var progress = new List<int>();
            using var updater = new EuUpdateFirmwareModel(c.PortName, Controller.Baud);

            // Arguments are the controller address, unit slot 2, the image, the password and a
            // progress callback whose first argument is recorded.
            var result = await updater.UpdateFirmware(1, 2, image, "123456", (a, b) => progress.Add(a));

            Assert.Equal((true, (string)null), result);
            Assert.Equal(image, c.Units[2].Firmware);
            // A successful update raises the unit's counter from 0 to 1 and leaves unit 0
            // untouched.
            Assert.Equal(1, c.Units[2].Counter);
            Assert.Null(c.Units[0].Firmware);
            // The 96-byte image gives three progress reports: 0, 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, progress);
        }

        [Fact]
        public async Task ExtensionUnitFirmwareEndsWithItsPartialBlock()
        {
            using var c = WithUnits();
            var image = Enumerable.Range(0, 80).Select(i => (byte)(i + 1)).ToArray();
            using var updater = new EuUpdateFirmwareModel(c.PortName, Controller.Baud);

            // An 80-byte image must arrive whole, including its last, shorter part.
            var result = await updater.UpdateFirmware(1, 0, image, "123456");

            Assert.Equal((true, (string)null), result);
            Assert.Equal(image, c.Units[0].Firmware);
        }

        [Fact]
        public async Task ExtensionUnitRefusingTheUpdateModeGivesTheError()
        {
            using var c = WithUnits();
            c.Units[0].RefuseUpdate = true;
            using var updater = new EuUpdateFirmwareModel(c.PortName, Controller.Baud);

            // The unit refuses to enter update mode, so the 0x15 refusal text is returned and no
            // firmware is stored.
            var result = await updater.UpdateFirmware(1, 0, new byte[64], "123456");

            Assert.Equal((false, "Команда не принята. Ответ ТРК: 0x15"), result);
            Assert.Null(c.Units[0].Firmware);
        }
    }
}
