/*
 * Streams stereo float frames through AppendBuffer and AppendFinal, then reads back the 16-bit
 * samples the tests expect in the file named by VSTIDRV_WAVE_OUT, checking dropped frames,
 * clamping and the single first-buffer event. Each test gets a new instance, so the constructor
 * points the variable at a fresh temporary file and subscribes the counter, and Dispose undoes
 * both.
 */
using System;
using System.IO;
using Mirebex.Cadencii;
using Xunit;

public unsafe class AudioTests : IDisposable
{
	private readonly string waveOut = Path.GetTempFileName();

	private int firstBuffers;

	public AudioTests()
	{
		Environment.SetEnvironmentVariable("VSTIDRV_WAVE_OUT", waveOut);
		vstidrv.FirstBufferWrittenEvent += CountFirstBuffer;
	}

	public void Dispose()
	{
		vstidrv.FirstBufferWrittenEvent -= CountFirstBuffer;
		Environment.SetEnvironmentVariable("VSTIDRV_WAVE_OUT", null);
		File.Delete(waveOut);
	}

	private void CountFirstBuffer(object sender, EventArgs e) => firstBuffers++;

	private static void Append(float[] left, float[] right, int start, int count, double ampLeft, double ampRight)
	{
		fixed (float* l = left, r = right)
		{
			// Offsetting both channel pointers by start lets one pair of arrays be fed in pieces.
			float** data = stackalloc float*[2] { l + start, r + start };
			Module1.AppendBuffer(data, (uint)count, ampLeft, ampRight);
		}
	}

	private short[] Written()
	{
		byte[] bytes = File.ReadAllBytes(waveOut);
		short[] samples = new short[bytes.Length / 2];
		// The bytes hold left, right pairs, so sample 2k is a frame's left channel and 2k+1 its
		// right.
		Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
		return samples;
	}

	[Fact]
	public void TheDeviceGetsTheScaledFramesAfterTheDroppedOnes()
	{
		float[] left = new float[5 + Module1.WaveBlockFrames], right = new float[left.Length];
		for (int i = 0; i < left.Length; i++)
		{
			left[i] = (i % 100) / 100f;
			right[i] = -(i % 50) / 50f;
		}
		(left[3], right[3], left[4], right[4]) = (3f, 0f, 0f, -5f);
		// Dropping frames 0 to 2 leaves frame 3 first: 3 × 0.5 = 1.5 clamps to 1.0, giving 32767,
		// and frame 4's -5 × 0.25 = -1.25 clamps to -32767.
		Module1.SetErrorSamples(3);
		Append(left, right, 0, 5, 0.5, 0.25);
		// Before AppendFinal the stream is not yet past its end.
		Assert.False(Module1.ValidateExceedingCallback());
		Append(left, right, 5, left.Length - 5, 0.5, 0.25);
		Module1.AppendFinal(0.5, 0.25);
		Assert.True(Module1.ValidateExceedingCallback());
		Assert.Equal(1, firstBuffers);

		short[] samples = Written();
		Assert.Equal(2 * (left.Length - 3), samples.Length);
		Assert.Equal((32767, 0), (samples[0], samples[1]));
		Assert.Equal((0, -32767), (samples[2], samples[3]));
		for (int i = 5; i < left.Length; i++)
		{
			Assert.Equal((short)(left[i] * 0.5 * 32767.0), samples[2 * (i - 3)]);
			Assert.Equal((short)(right[i] * 0.25 * 32767.0), samples[2 * (i - 3) + 1]);
		}
	}

	[Fact]
	public void ErrorSamplesGoOnDroppingInTheNextAppend()
	{
		// Seven frames to drop outlast the five-frame first append, so the remaining two eat 0.1
		// and 0.2 of the next one and only 0.3 and 0.4 reach the file.
		Module1.SetErrorSamples(7);
		Append(new float[5], new float[5], 0, 5, 1.0, 1.0);
		Assert.False(Module1.ValidateExceedingCallback());
		Append(new[] { 0.1f, 0.2f, 0.3f, 0.4f }, new[] { -0.1f, -0.2f, -0.3f, -0.4f }, 0, 4, 1.0, 1.0);
		Module1.AppendFinal(1.0, 1.0);
		Assert.Equal(new[] { (short)(0.3f * 32767.0), (short)(-0.3f * 32767.0), (short)(0.4f * 32767.0), (short)(-0.4f * 32767.0) }, Written());
		Assert.Equal(1, firstBuffers);
	}
}
