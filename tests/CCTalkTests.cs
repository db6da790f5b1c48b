/*
 * Tests clsCCTalk and its support classes end to end against the CR5000Device model, over the HID
 * report layer. Each test calls one or more clsCCTalk methods, whose ccTalk packets the model
 * answers from its public fields, then checks the decoded result. A test sets those fields first
 * to choose the answer, or reads them afterwards to see what a write changed. device, cct, hid and
 * tempFile come from the DeviceTest base class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ccTalk;
using HID;
using SDD;
using Xunit;

namespace CR5000ControlWPF.Tests
{
    public class CCTalkTests : DeviceTest
    {
        /// <summary>
        /// Fault-code tree: X, Y and Z values nest, and a translated code joins the desc of each
        /// matching level with " &gt;&gt; ".
        /// </summary>
        private const string faultCodes =
            "<codes><X value=\"1\" desc=\"Hopper\"><Y value=\"2\" desc=\"Jam\"><Z value=\"3\" desc=\"Exit\" /></Y></X>" +
            "<X value=\"4\" desc=\"Door\" /></codes>";

        [Fact]
        public void FindsAndIdentifiesTheDevice()
        {
            // The device is found by its HID serial number; VID 0x106F matches the "vid_106f" in
            // the model's devicePath.
            HIDDeviceInfo info = clsCCTalkSupport.getDeviceBySerialNumber("CR5000-TEST01");
            Assert.Equal("CR5000", info.Product);
            Assert.Equal(device.manufacturerHID, info.Manufacturer);
            Assert.Equal(0x106F, info.VID);
            Assert.True(cct.sendPoll());
            // Each expected value is a field of the model as constructed; the serial number comes
            // back as three little-endian bytes (header 242).
            Assert.Equal("CR5000", cct.getProductID());
            Assert.Equal("CPI", cct.getManufacturer());
            Assert.Equal("XCC-S1-00-84", cct.getSoftwareRev());
            Assert.Equal(123456, cct.getSerialNumber());

            // a reply that ends one byte into a third input report
            device.productCode = new string('A', 124) + "Z";
            Assert.Equal(device.productCode, cct.getProductID());
        }

        [Fact]
        public void NoDeviceAttachedIsNotFound()
        {
            Assert.Null(clsCCTalkSupport.getDeviceBySerialNumber("CR5000-OTHER"));
            // attached is static, so this empties the bus for every caller until something refills
            // it.
            CR5000Device.attached.Clear();
            Assert.Empty(HIDBrowseDevices.Browse());
            Assert.Null(clsCCTalkSupport.getDeviceBySerialNumber("CR5000-TEST01"));

            HIDDevice unplugged = new HIDDevice();
            // The info points at a device that is no longer attached, so Open fails; Close is
            // still called after the failed Open.
            Assert.False(unplugged.Open(new HIDDeviceInfo(device.devicePath, 0x106F, 0x000C, "CR5000", device.serialNumberHID, "")));
            unplugged.Close();
        }

        [Fact]
        public void ReadsThePeripheralInventory()
        {
            // An unfitted peripheral answers 0 to manifest information 0, which is what makes
            // isPeripheralDeviceFitted false.
            device.peripherals[(int)peripheralTypes.DOOR].fitted = false;
            // 1234567 fits in the three bytes the model sends for a peripheral serial number,
            // whose maximum is 16777215.
            device.peripherals[(int)peripheralTypes.HOPPER_2].serialNumber = 1234567;

            Assert.True(cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2));
            Assert.False(cct.isPeripheralDeviceFitted(peripheralTypes.DOOR));
            // The model builds each firmware text as prefix + "-S1-01-0" + type, and HOPPER_2 is
            // type 4, which gives "-04".
            Assert.Equal("XCH-S1-01-04", cct.getPeripheralFirmware(peripheralTypes.HOPPER_2));
            Assert.Equal(1234567, cct.getPeripheralSerialNumber(peripheralTypes.HOPPER_2));
        }

        [Fact]
        public void ProgramsReadsAndDeletesCoinSpecs()
        {
            Assert.Equal("GB200A", cct.getCoinID(1));
            Assert.Equal("GB200A", cct.getCoinIDComplex(1));
            Assert.Equal("GB", cct.getPeripheralCurrencyName(peripheralTypes.COIN_ACCEPTOR));

            // Spec image: six ID bytes, then issue 3 as the seventh byte, then 40 zero bytes, 47
            // bytes in all.
            string spec = tempFile(Encoding.ASCII.GetBytes("EU200A").Concat(new byte[] { 3 }).Concat(new byte[40]).ToArray());
            // Channel 9 starts empty ("......"), since the model fills only channels 1 to 8.
            Assert.Equal(coinProgrammingResponse.OK, cct.programCoinSpecNew(spec, 9, false));
            Assert.Equal("EU200A", cct.getCoinID(9, peripheralAddress.COIN_ACCEPTOR));
            Assert.Equal(3, cct.getCoinIssue(9));
            Assert.Equal("Mixed", cct.getPeripheralCurrencyName(peripheralTypes.COIN_ACCEPTOR));

            // Deleting puts "......" and issue 0 back in the channel.
            Assert.True(cct.deleteCoinSpec(9));
            Assert.Equal("......", cct.getCoinID(9));

            // nothing answers at address 9
            Assert.Equal(coinProgrammingResponse.UNEXPECTED_FAULT_DETECTED, new clsCCTalk(hid, 9).programCoinSpecNew(spec, 9, false));
        }

        [Fact]
        public void SetsThenReadsHopperBalanceAndCoinID()
        {
            // Hopper 2 is written to the HOPPER_2 peripheral; reading it back takes an 8-byte
            // reply of six coin-ID bytes and a 16-bit balance.
            Assert.True(cct.setHopperBalance(2, 345));
            Assert.Equal(345, cct.getHopperBalance(peripheralTypes.HOPPER_2));
            Assert.True(cct.setHopperCoinID(peripheralTypes.HOPPER_2, "EU200A"));
            Assert.Equal("EU200A", cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_2));
            // ccTalkResponse keeps the text of the last reply, here the manifest coin ID.
            Assert.Equal("EU200A", hid.ccTalkResponse.text);
        }

        [Fact]
        public void ANakFromTheDeviceIsAnError()
        {
            // Hopper 7 is outside 1 to 4, so the model answers header 5 (NAK), which clsCCTalk
            // reports as error 5.
            Assert.False(cct.setHopperBalance(7, 1));
            Assert.Contains("Error 5 reported", hid.ccTalkResponse.errorMessage);
            // The read of hopper 7 is NAKed too and gives 0.
            Assert.Equal(0, cct.getHopperBalance(7));
            Assert.True(hid.ccTalkResponse.error);
        }

        [Fact]
        public void SetsThenReadsTheCashboxValue()
        {
            Assert.True(cct.setCashboxValue(98765));
            // 98765 goes over as four bytes and comes back unchanged.
            Assert.Equal(98765, cct.getCashboxValue());
        }

        [Fact]
        public void PaysOutAndCountsMoneyOut()
        {
            // Clearing zeroes both counters, so 250 + 120 gives a money-out total of 370 and money
            // in stays 0.
            Assert.True(cct.clearMoneyCounters());
            Assert.True(cct.requestPayOut(250));
            Assert.True(cct.requestPayOut(120));
            Assert.Equal(370, cct.requestMoneyOut());
            Assert.Equal(0, cct.requestMoneyIn());
        }

        [Fact]
        public void DecodesActivityRegisterInputAndOptoStates()
        {
            // 0x09 sets bits 0 and 3, which the assertions read as recycler initialising and fault
            // condition; 0x04 in register 2 reads as accountancy ready.
            device.activityRegister1 = 0x09;
            device.activityRegister2 = 0x04;
            // 0x81 sets bits 0 and 7, which the assertions read as hopper retainer bar and door
            // open switch.
            device.inputStates = 0x81;
            device.optoStates = new byte[] { 0x01, 0x40, 0x04 };
            device.fastOptoStates = 0x20;

            ccTalkActivityRegister ar = cct.getActivityRegister();
            Assert.True(ar.recyclerInitialising && ar.faultCondition && ar.accountancyReady);
            Assert.False(ar.processingMoneyIn || ar.activeCashboxBeltRunning || ar.nonFatalFaultCondition);
            // The summary names only the flags that are set, after a fixed prefix.
            Assert.Equal("Activity register: Recycler initialising, Fault condition, Accountancy ready", ar.currentStatusSummary);

            ccTalkInputStates inputs = cct.requestInputStates();
            Assert.True(inputs.hopperRetainerBar && inputs.doorOpenSwitch);
            Assert.False(inputs.hopperChuteCover || inputs.doorSwitchDetect);

            ccTalkOptoStates optos = cct.requestOptoStates();
            Assert.True(optos.sorterExitHopper1 && optos.transferChamberFull && optos.validatorDiameterOpto1);
            Assert.False(optos.hopperExit1 || optos.validatorDiameterOpto3);

            ccTalkOptoStates fast = cct.requestOptoStatesFast();
            Assert.True(fast.transferTrackToActiveCashbox);
            Assert.False(fast.sorterExitHopper1 || fast.transferTrackToExitCup);
            Assert.Equal("Opto states: Transfer track to active cashbox", fast.currentStatusSummary);
        }

        [Fact]
        public void TranslatesRetailAndNonFatalFaultCodes()
        {
            // The model's retail fault code starts as three zero bytes, which translates to "OK".
            Assert.Equal("OK", cct.requestRetailFaultCode().translateFaultCode(faultCodes));

            // X=1, Y=2, Z=3 walks Hopper, then Jam, then Exit in the fault-code tree.
            device.retailFaultCode = new byte[] { 1, 2, 3 };
            ccTalkRetailFaultCode fault = cct.requestRetailFaultCode();
            Assert.Equal(2, fault.yValue);
            Assert.Equal("Hopper >> Jam >> Exit", fault.translateFaultCode(faultCodes));

            // The 15 bytes are read as five X-Y-Z triples: (4,0,0), (0,0,0), (1,9,0), (0,0,0),
            // (0,0,0).
            device.nonFatalFaultCodes = new byte[] { 4, 0, 0, 0, 0, 0, 1, 9, 0, 0, 0, 0, 0, 0, 0 };
            ccTalkNonFatalFaultCodes nff = cct.requestNonFaultCodes();
            Assert.Equal(new List<int> { 4, 0, 1, 0, 0 }, nff.xValues);
            string[] lines = nff.translateFaultCodes(faultCodes);
            Assert.Equal(5, lines.Length);
            // Each line starts with the triple as three-digit numbers; X=4 matches Door, but its
            // Y=0 matches nothing below it, so the text ends after "Door >> ".
            Assert.Equal("004-000-000 Door >> ", lines[0]);
            // An all-zero triple translates to OK.
            Assert.EndsWith("OK", lines[1]);
            // X=1 matches Hopper, but Y=9 matches nothing, so the text ends after "Hopper >> ".
            Assert.Equal("001-009-000 Hopper >> ", lines[2]);
        }

        [Fact]
        public void ReadsAndDecodesTheSDD()
        {
            Assert.True(cct.setHostIDStrings("Corner Shop", "TILL1", "CH1", "MB1", "00:11", "Windows", "1.0", "2.0", "S1", "L2", "en", "GBP"));
            // 228 is 4 plus the 224 bytes that the host-string write covers; the controller serial
            // is written here as little-endian bytes, so it decodes as 0xC5030201.
            new byte[] { 0x01, 0x02, 0x03, 0xC5 }.CopyTo(device.sdd, 228 + 40);
            new byte[] { 0xFF, 0xFF, 0x20, 0x00 }.CopyTo(device.sdd, 228 + 48);

            byte[] sdd = cct.readSDDFile();
            // 4752 is 22 blocks of 216 bytes, the model's full image, read block by block until
            // the model NAKs a block past the end.
            Assert.Equal(4752, sdd.Length);
            SDDDecode decoded = new SDDDecode(sdd);
            Assert.True(decoded.confirmedSDD);
            // The model's image starts with "SDD" and holds 2 in byte 3.
            Assert.Equal(2, decoded.fileStructureIssue);
            Assert.Equal("Corner Shop", decoded.customerData.retailer.Trim());
            Assert.Equal("GBP", decoded.customerData.codeCurrency.Trim());
            Assert.NotNull(decoded.doorController);
            Assert.Equal(unchecked((int)0xC5030201), decoded.controllerData.serialNumber);
            Assert.Equal(new System.DateTime(), decoded.controllerData.dateManufacturing);
            Assert.Equal(new System.DateTime(), decoded.controllerData.dateLastModified);
        }

        [Fact]
        public void RejectsSDDImagesThatAreNotSDD()
        {
            device.sdd = new byte[216 * 16];
            Encoding.ASCII.GetBytes("XYZ").CopyTo(device.sdd, 0);
            byte[] image = cct.readSDDFile();
            // 3456 is 16 blocks of 216 bytes; the "XYZ" start is what the decoder rejects.
            Assert.Equal(3456, image.Length);
            Assert.Equal("Data is not a recognised in SDD file format.", new SDDDecode(image).errorMessage);

            SDDDecode shortImage = new SDDDecode(new byte[100]);
            Assert.False(shortImage.confirmedSDD);
            Assert.StartsWith("SDD data is incorrect length (100 bytes)", shortImage.errorMessage);

            // A path to a file that does not exist.
            Assert.Equal("SDD file could not be found.", new SDDDecode(tempFile(new byte[0]) + ".missing").errorMessage);
        }

        [Fact]
        public void UploadsFirmwareInBlocks()
        {
            byte[] image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // The model takes the first revision text it finds in an uploaded image as the
            // target's new firmware revision.
            Encoding.ASCII.GetBytes("XCH-S1-02-00").CopyTo(image, 150);
            string path = tempFile(image);
            List<int> progress = new List<int>();
            cct.ProgramProgressEvent += (sender, e) => progress.Add(e.currentProgress);

            Assert.True(cct.isPeripheralProgrammable(peripheralTypes.HOPPER_3));
            // Address 9 gets no reply, so the peripheral does not count as programmable there.
            Assert.False(new clsCCTalk(hid, 9).isPeripheralProgrammable(peripheralTypes.HOPPER_3));
            Assert.True(cct.programDeviceFirmware(path, peripheralTypes.HOPPER_3));
            // The 300-byte image gives three progress events, numbered 1, 2 and 3.
            Assert.Equal(new List<int> { 1, 2, 3 }, progress);
            Assert.Equal(image, device.lastFirmwareImage);
            Assert.Equal("XCH-S1-02-00", cct.getPeripheralFirmware(peripheralTypes.HOPPER_3));
        }

        [Fact]
        public void SetsAndReadsTheRealTimeClockAndResets()
        {
            // The value goes to the model in four little-endian bytes (header 116) and comes back
            // unchanged through header 115; clsCCTalk turns it into the DateTime checked below.
            Assert.True(cct.setRealTimeClock(1800000000));
            Assert.Equal(new System.DateTime(2027, 1, 15, 8, 0, 0), cct.getRealTimeClock());
            // The model's creation date packs year 20, month 3 and day 15 into 16 bits, and
            // clsCCTalk adds the year to base year "2000".
            Assert.Equal(new System.DateTime(2020, 3, 15), cct.getCreationDate());
            // No reset has happened yet, so the model's twelve-second initialising window is
            // closed.
            Assert.False(cct.getActivityRegister().recyclerInitialising);
            Assert.True(cct.resetDevice());
            Assert.Equal(1, device.resets);

            // off the USB at once, then back and initialising, as CurrencyChange waits for it
            Assert.Null(clsCCTalkSupport.getDeviceBySerialNumber(device.serialNumberHID));
            // 1200 ms is past the model's one second off the USB but well inside its twelve
            // seconds of initialising.
            System.Threading.Thread.Sleep(1200);
            HIDDevice reconnected = new HIDDevice();
            Assert.True(reconnected.Open(clsCCTalkSupport.getDeviceBySerialNumber(device.serialNumberHID)));
            // This clsCCTalk uses its default address, which the model answers.
            Assert.True(new clsCCTalk(reconnected).getActivityRegister().recyclerInitialising);
            reconnected.Close();
        }
    }
}
