using System;
using System.Device.I2c;

namespace PremierCalrotiaAPI;

internal partial class Program
{
    static void InitGyro(I2cDevice device)
    {
        // 104 Hz for both sensors, at ±2 g (CTRL1_XL) and ±250 dps (CTRL2_G), the ranges of the
        // sensitivities that ReadAccGyroTemp uses.
        Span<byte> accelerometerControl = new byte[] { 0x10, 0x40 }; // CTRL1_XL
        Span<byte> gyroControl = new byte[] { 0x11, 0x40 };          // CTRL2_G

        device.Write(accelerometerControl);
        device.Write(gyroControl);
    }

    static void ReadPressureTemp(I2cDevice device)
    {
        float PressureSensitivity = 4096f;  // LSB per hPa
        float TemperatureSensitivity = 100f; // LSB per °C

        // Starts one conversion: ONE_SHOT, with IF_ADD_INC kept on for the multi-byte read below.
        Span<byte> oneShot = new byte[] { 0x11, 0x11 }; // CTRL_REG2
        device.Write(oneShot);

        Span<byte> statusReg = new byte[1];
        Span<byte> statusResult = new byte[1];

        statusReg[0] = 0x27; // STATUS

        // Waits until both the pressure and the temperature data-ready bits are set.
        do
        {
            device.WriteRead(statusReg, statusResult);
        } while ((statusResult[0] & 0x03) != 0x03);

        Span<byte> dataReg = new byte[1];
        Span<byte> readData = new byte[5];

        dataReg[0] = 0x28;

        // PRESS_OUT_XL, _L, _H (0x28-0x2A), then TEMP_OUT_L, _H (0x2B-0x2C).
        device.WriteRead(dataReg, readData);

        P = Parse24(readData.Slice(0, 3)) / PressureSensitivity;
        TPressure = Parse16(readData.Slice(3, 2)) / TemperatureSensitivity;
    }
}
