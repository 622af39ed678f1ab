using System;
using TLink.Core;
using Xunit;

namespace TLink.Tests
{
    public class RelayTests
    {
        [Fact]
        public void ProgramGetsAnIdAndATechnicianRequestAndTheTechnicianGetsItsAccept()
        {
            using (var stub = new RelayStub())
            using (var program = new Client(stub))
            using (var tech = new Tech(stub))
            {
                string id = program.Ids.Next(_ => true);
                Assert.Matches("^[0-9]{9}$", id);
                Assert.NotNull(program.Statuses.Next(s => s == "pronto"));

                tech.Send("t", "request", "id", id, "name", "Ana", "pw", "abc234");
                var request = program.Messages.Next(m => Json.Str(m, "t") == "request");
                Assert.Equal("Ana", Json.Str(request, "name"));
                Assert.Equal("abc234", Json.Str(request, "pw"));
                string rid = Json.Str(request, "rid");
                Assert.NotEqual("", rid);

                program.Relay.SendTextAsync(Json.Obj("t", "accept", "rid", rid));
                Assert.Equal(rid, Json.Str(tech.Next("accept"), "rid"));
            }
        }

        [Fact]
        public void ReplacedByAnotherCopyEndsWithoutRetrying()
        {
            using (var stub = new RelayStub())
            using (var first = new Client(stub, new string('a', 64)))
            {
                string id = first.Ids.Next(_ => true);
                using (var second = new Client(stub, new string('a', 64)))
                {
                    Assert.Equal(id, second.Ids.Next(_ => true));
                    Assert.True(first.Run.Wait(10000));
                    Assert.NotNull(first.Statuses.Next(s => s == "substituido"));
                    Assert.Null(first.Statuses.Next(s => s == "conectando", 500));
                }
            }
        }

        [Fact]
        public void AnOldVersionIsToldSoAndEnds()
        {
            using (var stub = new RelayStub("--min-version 99.0.0"))
            using (var program = new Client(stub))
            {
                Assert.True(program.Run.Wait(10000));
                Assert.NotNull(program.Statuses.Next(s => s == "antigo"));
            }
        }

        [Fact]
        public void TooManyNewKeysFromOneAddressWaitsAMinute()
        {
            using (var stub = new RelayStub("--limit 1"))
            using (var first = new Client(stub))
            {
                Assert.NotNull(first.Ids.Next(_ => true));
                using (var second = new Client(stub))
                {
                    Assert.NotNull(second.Statuses.Next(s => s == "limite"));
                    Assert.Null(second.Statuses.Next(s => s == "conectando", 2000));
                    Assert.Null(second.Ids.Next(_ => true, 0));
                }
            }
        }

        [Fact]
        public void ALostConnectionIsReportedAndRetried()
        {
            var stub = new RelayStub();
            using (var program = new Client(stub))
            {
                Assert.NotNull(program.Ids.Next(_ => true));
                stub.Dispose();
                Assert.NotNull(program.Statuses.Next(s => s == "offline"));
                Assert.Equal(1, program.Disconnects);
                Assert.False(program.Run.IsCompleted);
            }
        }
    }
}
