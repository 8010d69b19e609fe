// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: one client connection speaking TDS 7.4.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed class TdsConnection(TcpClient client, Engine engine, X509Certificate2 cert, ushort spid)
{
    readonly Stream net = client.GetStream();
    Stream io = null!;
    int packetSize = 4096;
    byte packetId;
    Session? session;
    long tranId;
    bool toldTran;
    string bulkTable = "";
    readonly List<(int Ordinal, Param P)> outputs = [];

    public void Run()
    {
        io = net;
        try { Login(); while (true) Request(); }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException or AuthenticationException) { }
        catch (Exception e) { Console.Error.WriteLine($"spid {spid}: {e}"); }
        finally { session?.Dispose(); client.Dispose(); }
    }

    (byte Type, byte Status, byte[] Data) Read()
    {
        var h = new byte[8]; var ms = new MemoryStream(); byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            io.ReadExactly(h);
            if (first) (type, status) = (h[0], h[1]);
            var b = new byte[(h[2] << 8 | h[3]) - 8]; io.ReadExactly(b); ms.Write(b);
            if ((h[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }

    void Send(TdsWriter w)
    {
        var data = w.ToArray(); int off = 0, t = 0;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            if (t < w.Breaks.Count && w.Breaks[t] < off + n) n = w.Breaks[t++] - off;
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(off + n == data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = ++packetId;
            data.AsSpan(off, n).CopyTo(p.AsSpan(8)); io.Write(p); off += n;
        } while (off < data.Length);
        io.Flush();
    }

    void Login()
    {
        var (type, _, d) = Read();
        if (type != 0x12) throw new IOException("expected PRELOGIN");
        byte enc = 2;
        for (int i = 0; d[i] != 0xFF; i += 5) if (d[i] == 1) enc = d[d[i + 1] << 8 | d[i + 2]];
        byte reply = enc switch { 0 => 0, 1 or 3 => 1, _ => 2 }; // OFF = TLS for LOGIN7 only, ON = TLS throughout
        var w = new TdsWriter();
        byte[][] opts = [[16, 0, 0x07, 0xD0, 0, 0], [reply], [0], [], [0]]; // version, encryption, instance, thread id, MARS
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) { w.U8(i); w.U16(((off & 0xFF) << 8) | off >> 8); w.U8(0); w.U8(opts[i].Length); off += opts[i].Length; }
        w.U8(0xFF); foreach (var o in opts) w.Bytes(o);
        Send(w);
        if (reply < 2)
        {
            var shim = new PreloginTls(net); var ssl = new SslStream(shim, true);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = cert, EnabledSslProtocols = SslProtocols.Tls12 });
            shim.Wrap = false; io = ssl;
        }
        (type, _, d) = Read();
        if (reply == 0) io = net;
        if (type != 0x10) throw new IOException("expected LOGIN7");
        int size = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        // The login's user name and password are never read or checked, so any credentials are
        // accepted, whereas SQL Server authenticates them.
        string db = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), 2 * BitConverter.ToUInt16(d, 70));
        w = new TdsWriter();
        // An empty database name opens master, whereas SQL Server opens the login's default
        // database.
        try { session = engine.Open(db.Length == 0 ? "master" : db); }
        catch (Exception e)
        {
            w.Message(0xAA, (e as SqlServerError)?.Number ?? 4060, 1, 16, e.Message); w.Done(0xFD, 2, 0, 0); Send(w);
            throw new IOException("login failed", e);
        }
        w.EnvChange(1, session.Database, "master");
        w.Message(0xAB, 5701, 2, 0, $"Changed database context to '{session.Database}'.");
        w.EnvChange(2, "us_english", "");
        w.EnvChange(7, Ti.Collation, []);
        w.EnvChange(4, size.ToString(), "4096");
        w.U8(0xAD); w.U16(10 + 2 * "SQL Server stand-in".Length); w.U8(1); w.Bytes([0x74, 0, 0, 4]); w.BVarChar("SQL Server stand-in"); w.Bytes([16, 0, 0x07, 0xD0]);
        w.Done(0xFD, 0, 0, 0);
        Send(w);
        packetSize = size;
    }

    void Request()
    {
        var (type, status, d) = Read();
        var w = new TdsWriter { Payload = packetSize - 8 };
        if ((status & 0x18) != 0) { session!.Reset(); toldTran = session.InTransaction; w.EnvChange(18, [], []); }
        switch (type)
        {
            case 1: Batch(w, d); break;
            case 3: Rpc(w, d); break;
            case 7: Exec(w, () => Bulk(d), false, false, false); break;
            case 14: Tm(w, d); break;
            case 6: w.Done(0xFD, 0x20, 0, 0); break; // attention: every request is answered in full before the next read
            default: w.Message(0xAA, 50000, 1, 16, $"The stand-in does not support TDS message type {type}."); w.Done(0xFD, 2, 0, 0); break;
        }
        Send(w);
    }

    static int Headers(byte[] d) => BitConverter.ToInt32(d, 0); // ALL_HEADERS: the transaction descriptor names the session's one transaction

    void Batch(TdsWriter w, byte[] d)
    {
        int p = Headers(d); string sql = Encoding.Unicode.GetString(d, p, d.Length - p);
        // Only the table name is kept from INSERT BULK; its column list and WITH options are
        // ignored, while SQL Server applies them.
        var m = Regex.Match(sql, @"^\s*insert\s+bulk\s+((?:\[[^\]]*\]|[^\s(\[])+)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var part = Regex.Matches(m.Groups[1].Value, @"\[([^\]]*)\]|([^.\[\]]+)").Last();
            bulkTable = part.Groups[1].Success ? part.Groups[1].Value : part.Groups[2].Value;
            w.Done(0xFD, 0, 0, 0);
            return;
        }
        Exec(w, () => session!.Execute(sql, []), false, false, sql.Contains("commit", StringComparison.OrdinalIgnoreCase));
    }

    void Rpc(TdsWriter w, byte[] d)
    {
        var r = new TdsReader(d, Headers(d));
        for (bool more = true; more;)
        {
            int len = r.U16();
            // Of the procedure ids SQL Server accepts in place of a name, only the one for
            // sp_executesql is recognized; any other id becomes the name unknown.
            string proc = len == 0xFFFF ? (r.U16() is 10 ? "sp_executesql" : "unknown") : r.Chars(len);
            r.U16();
            var ps = new List<Param>();
            while (r.More && r.Peek is not (0xFF or 0xFE))
            {
                var name = r.BVarChar(); int flags = r.U8(); var ti = r.TypeInfo();
                ps.Add(new(name.Length == 0 || name[0] == '@' ? name : "@" + name, ti.Type, r.Value(ti), (flags & 1) != 0));
            }
            more = r.More; if (more) r.U8();
            Exec(w, () =>
            {
                if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    return session!.Execute($"EXEC {proc} " + string.Join(", ", ps.Select(x => $"{x.Name} = {x.Name}")), ps);
                var sql = (string)ps[0].Value!; var args = ps.Skip(2).ToList();
                // An output parameter set by "SET @p = expression" (as SqlClient asks for @@TRANCOUNT) is returned as RETURNVALUE.
                if (Regex.Match(sql, @"^\s*set\s+(@\w+)\s*=\s*(.+?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline) is { Success: true } set
                    && ps.FindIndex(x => x.IsOutput && x.Name.Equals(set.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) is var o and >= 0)
                {
                    var rs = session!.Execute("SELECT " + set.Groups[2].Value, args);
                    outputs.Add((o, ps[o] with { Value = rs.OfType<RowSet>().First().Rows.FirstOrDefault()?[0] }));
                    return [];
                }
                return session!.Execute(sql, args);
            }, true, more, false);
        }
    }

    void Tm(TdsWriter w, byte[] d)
    {
        // A begin request's isolation level and transaction name are not read, so an isolation
        // level the client sets this way has no effect here as it would in SQL Server.
        var r = new TdsReader(d, Headers(d)); int req = r.U16(); // 5 begin, 7 commit, 8 rollback, 9 save
        string name = req is 7 or 8 or 9 ? Encoding.Unicode.GetString(r.Bytes(r.U8())) : "";
        Exec(w, () =>
        {
            if (req is 8 or 9 && name.Length > 0) return session!.Execute($"{(req == 8 ? "ROLLBACK" : "SAVE")} TRANSACTION [{name.Replace("]", "]]")}]", []);
            if (req == 5) session!.Begin(); else if (req == 7) session!.Commit(); else if (req == 8) session!.Rollback();
            return [];
        }, false, false, req == 7);
    }

    List<Result> Bulk(byte[] d)
    {
        var r = new TdsReader(d, 0);
        if (r.U8() != 0x81) throw new SqlServerError(4804, "Bulk load data without column metadata.");
        var tis = new Ti[r.U16()]; var names = new string[tis.Length];
        for (int i = 0; i < tis.Length; i++) { r.I32(); r.U16(); tis[i] = r.TypeInfo(); names[i] = r.BVarChar(); }
        var rows = new List<object?[]>();
        while (r.More && r.U8() == 0xD1) rows.Add(tis.Select(r.Value).ToArray());
        return [new Affected(session!.BulkInsert(bulkTable, names, rows))];
    }

    // Runs one statement batch or procedure call and writes its results: DONE per result (DONEINPROC + DONEPROC for RPC).
    void Exec(TdsWriter w, Func<List<Result>> run, bool rpc, bool more, bool commit)
    {
        string db = session!.Database; List<Result> rs; SqlServerError? err = null;
        try { rs = run(); }
        catch (SqlServerError e) { rs = []; err = e; }
        catch (Exception e) when (e is not IOException) { rs = []; err = new SqlServerError(50000, e.Message); }
        if (session.Database != db) { w.EnvChange(1, session.Database, db); w.Message(0xAB, 5701, 2, 0, $"Changed database context to '{session.Database}'."); }
        if (session.InTransaction != toldTran)
        {
            var desc = BitConverter.GetBytes(toldTran ? tranId : ++tranId);
            if (toldTran) w.EnvChange(commit ? 9 : 10, [], desc); else w.EnvChange(8, desc, []);
            toldTran = !toldTran;
        }
        for (int i = 0; i < rs.Count; i++)
        {
            int st = rpc || more || err != null || i < rs.Count - 1 ? 0x11 : 0x10;
            if (rs[i] is RowSet s) { if (s.Columns.Count > 0) w.RowSet(s); w.Done(rpc ? 0xFF : 0xFD, st, 0xC1, s.Rows.Count); }
            else if (rs[i] is Affected a) w.Done(rpc ? 0xFF : 0xFD, st, 0xC3, a.Count);
        }
        if (err != null) w.Message(0xAA, err.Number, 1, 16, err.Message);
        // The return status sent is always 0, not the value the procedure returned as SQL Server
        // reports it.
        if (rpc && err == null) { w.U8(0x79); w.I32(0); foreach (var (o, p) in outputs) w.ReturnValue(o, p); }
        outputs.Clear();
        if (rpc) { w.Done(0xFE, (more ? 1 : 0) | (err != null ? 2 : 0), 0, 0); }
        else if (err != null) w.Done(0xFD, more ? 3 : 2, 0, 0);
        else if (rs.Count == 0) w.Done(0xFD, more ? 1 : 0, 0, 0);
    }
}

// During the TLS handshake its records travel inside TDS PRELOGIN packets; afterwards the stream is raw TLS.
sealed class PreloginTls(Stream s) : Stream
{
    public bool Wrap = true;
    int left;
    public override int Read(byte[] b, int o, int c)
    {
        if (!Wrap) return s.Read(b, o, c);
        if (left == 0) { var h = new byte[8]; s.ReadExactly(h); left = (h[2] << 8 | h[3]) - 8; }
        int n = s.Read(b, o, Math.Min(c, left)); left -= n; return n;
    }
    public override void Write(byte[] b, int o, int c)
    {
        if (!Wrap) { s.Write(b, o, c); return; }
        for (int n; c > 0; o += n, c -= n)
        {
            n = Math.Min(c, 4088);
            s.Write([0x12, (byte)(n == c ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0]); s.Write(b, o, n);
        }
    }
    public override void Flush() => s.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
