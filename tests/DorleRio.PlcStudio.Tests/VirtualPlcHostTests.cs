/*
 * Runs the built host process twice against one data folder. The first session checks the hello
 * reply and refuses bad commands. It survives a programming client that drops after unlocking,
 * then downloads, runs, stops, single-steps and persists a one-rung program. The second session
 * restores the same project id and must report the persisted program's size and hash while
 * stopped. The folder is passed to StartAsync, so the host does not own it and the finally block
 * deletes it.
 */
using System.Net.Sockets;
using System.Text;

namespace DorleRio.PlcStudio.Tests;

public class VirtualPlcHostTests
{
    [Fact]
    public async Task HostServesSessionDownloadsOverFxPortAndRestoresProject()
    {
        var logic = TestPrograms.Compile("LD X0", "OUT Y0", "END");
        var project = Guid.NewGuid();
        // Both hosts get this folder as their data home, which is how the second process finds
        // what the first persisted.
        var dataHome = Directory.CreateTempSubdirectory("vplc-host-").FullName;
        try
        {
            string hash;
            await using (var first = await VirtualPlcHostProcess.StartAsync(dataHome))
            {
                var hello = first.Hello;
                Assert.True(hello.Success, hello.Message);
                Assert.StartsWith("127.0.0.", hello.ProgrammingAddress);
                Assert.InRange(hello.ProgrammingPort, 1, 65535);
                // An unknown command, a hello with version 2 and input 192 are each refused
                // without ending the session, as the later calls show.
                Assert.False((await first.SendAsync(new("bogus"))).Success);
                Assert.False((await first.SendAsync(new("hello") { Version = 2 })).Success);
                Assert.False((await first.SendAsync(new("input") { Input = 192, Value = true })).Success);
                await first.OkAsync(new("restore") { ProjectId = project });
                await first.OkAsync(new("validate") { Program = logic });

                // A download unlocked (E77) by a client that then drops is aborted; the next download still starts.
                using (var dropped = new TcpClient())
                {
                    await dropped.ConnectAsync(first.Address, hello.ProgrammingPort);
                    dropped.GetStream().Write(Encoding.ASCII.GetBytes(VirtualPlcHostProcess.FxFrame("E77")));
                    Assert.Equal(0x06, dropped.GetStream().ReadByte());
                }
                // The host serves one programming client at a time, so the test waits for the
                // disconnect event before DownloadAsync opens its own connection.
                await first.WaitAsync(state => state.Events.Any(e => e.EndsWith("编程口客户端断开")));
                await first.DownloadAsync(logic);
                await first.OkAsync(new("run"));
                await first.OkAsync(new("input") { Input = 0, Value = true });
                // With X0 on, two scans are enough for LD X0 / OUT Y0 to drive Y0.
                await first.OkAsync(new("step") { ScanCount = 2 });
                var state = (await first.SendAsync(new("snapshot"))).State!;
                Assert.True(state.Running);
                Assert.True(state.Outputs[0]);
                Assert.Equal(logic.Length, state.ProgramBytes);
                hash = state.ProgramHash;

                // STOP turns Y0 off; each step scan runs the program once while stopped.
                await first.OkAsync(new("stop"));
                var stopped = (await first.SendAsync(new("snapshot"))).State!;
                Assert.False(stopped.Outputs[0]);
                await first.OkAsync(new("step") { ScanCount = 3 });
                var stepped = (await first.SendAsync(new("snapshot"))).State!;
                // Three step scans while stopped raise ScanCount by exactly 3 and evaluate the
                // rung again, so Y0 is back on while Running stays false.
                Assert.Equal((false, stopped.ScanCount + 3, true), (stepped.Running, stepped.ScanCount, stepped.Outputs[0]));
                await first.OkAsync(new("persist"));
                await first.ExitAsync();
            }

            // A new process with the same data home; only the restore by project id brings the
            // program back.
            await using var second = await VirtualPlcHostProcess.StartAsync(dataHome);
            await second.OkAsync(new("restore") { ProjectId = project });
            var restored = (await second.SendAsync(new("snapshot"))).State!;
            Assert.False(restored.Running);
            Assert.Equal((logic.Length, hash), (restored.ProgramBytes, restored.ProgramHash));
            await second.ExitAsync();
        }
        finally
        {
            Directory.Delete(dataHome, true);
        }
    }
}
