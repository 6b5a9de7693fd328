using System;
using System.IO;

namespace MuD
{
  internal class StremSlide
  {
    // Object to track one source stream plus its consumption by the output merge stream.
    // To do that we keep a copy of the source stream that holds as much as has
    // been read so far, and a read index into it for the part already output.
    // Separately, after the next common section is determined, the buffer is trimmed.

    // If this object was at EOF, then the _atEOF flag is true.

    private Stream _strread;
    private bool _atEOF;

    private StreamWriter _logger = null;
    public string _dbid_;

    public void setLogger(StreamWriter logger)
    {
      _logger = logger;
    }

    // These values are public to allow output merge stream manipulation.
    private byte[] _con;    // contents
    public int _i;          // output merge base offset <= _icommon
    public int _icommon;    // common offset 
    public int _end;        // input read offset

    private string _audit = "";
    public int _role = -1;  // 0 == source has no gzips; 1 == source has gzips

    public static string __lastFCDbg;

    private char dnib(byte b)
    {
      return "0123456789ABCDEF"[b & 15];
    }
    private string dbyt(byte b)
    {
      return " " + dnib((byte)(b >> 4)) + dnib(b);
    }
    private string dbytat(int i)
    {
      return dbyt(_con[i]);
    }

    private void log(string s)
    {
      if (_logger != null)
        _logger.WriteLine(s);
    }
    private void logchunk(string s, int len)
    {
      if (_logger != null && len > 0)
        log(s + "," + len + dbytat(_i) + dbytat(_i + 1) + " .." + dbytat(_i + len - 1));
    }
    private string dbgnext()
    {
      return dbytat(_i) + dbytat(_i + 1) + dbytat(_i + 2) + " ..";
    }

    public string toSt()
    {
      return _dbid_ + _i + "/" + _end + ".";
    }

    private int count()
    {
      return _end - _i;
    }

    public bool done()
    {
      // Refill before the unread part drops under 340 bytes, so the lookaheads in findCommon have
      // data to look at.
      if (!_atEOF && _end - _i < 340)
        readsome();
      return _i >= _end && _atEOF;
    }

    private bool _has(int n)
    {
      return _end >= _i + n;
    }
    private bool has(int n)
    {
      // A failed check may read more data once through done(), then tests again.
      return _has(n) || (!done() && _has(n));
    }

    private byte at(int i)
    {
      return _con[i];
    }
    private byte rat(int ri)
    {
      return _con[_i + ri];
    }

    private byte before(int from)
    {
      return at(--from);
    }

    public bool atCommon()
    {
      if (_i > _icommon)
      {
        throw new Exception(toSt() + "_i>_icommon after " + _audit + __lastFCDbg);
      }
      return _i == _icommon;
    }

    public void setCommon(int i)
    {
      // A negative argument makes the rest of the buffer the pre section.
      _icommon = i < 0 ? _end : i;
      _audit = _audit + " sC:c=" + _icommon;
    }

    private void prunif()
    {
      // Compacts only when fewer than 510 bytes remain past _i. The unread tail moves to offset 0
      // and every offset shifts by the same _i, so _icommon stays relative to the data.
      if (32768 - _i < 510)
      {
        Console.Error.WriteLine(" prune " + _i + " from buffer");

        for (int i = _i; i < _end; i++)
          _con[i - _i] = _con[i];

        _end -= _i;
        _icommon -= _i;
        _i = 0;
        _audit = _audit + " pI:c=" + _icommon + ",i=" + _i;
      }
    }

    private int readsome()
    {
      prunif();
      // Fills the rest of the fixed 32768-byte buffer. A read of zero or fewer bytes marks EOF.
      int r = _strread.Read(_con, _end, 32768 - _end);
      if (r <= 0)
        _atEOF = true;

      _end += r;
      return r;
    }

    public StremSlide(Stream stream, string dbid)
    {
      _con = new byte[32768];
      _strread = stream;
      _dbid_ = " " + dbid + " ";
      _i = 0;
      _icommon = -1;
      _end = 0;

      // force one chunk read, gzip or not.
      readsome();

      // role definition
      int i;
      string s = "";
      if (_end > 5)
      {
        for (i = 0; i < 5; i++)
          s += dbytat(i);
      }

      Console.Error.WriteLine("StremSlide" + s);

      // Counts leading bytes that match the gzip header. A full match gives role 1, at least half
      // gives 0, and fewer gives 2.
      for (i = 0; i < MDMWork.HEDLEN && i < _end && _con[i] == MDMWork.GZHEAD[i]; i++) ;

      if (i == MDMWork.HEDLEN)
        _role = 1;
      else if (i >= MDMWork.HEDLEN / 2)
        _role = 0;
      else
        _role = 2;
    }

    private void _outputCommon(Stream str, int commonlen)
    {
      // commonlen is <= _end-_i.

      if (done())
        return;

      if (!atCommon())
      {
        Console.Error.WriteLine("_outputCommon !atCommon");
        log("c!@C");
      }

      if (str != null)
      {
        logchunk("c", commonlen);
        str.Write(_con, _i, commonlen);
      }

      _i += commonlen;
      _audit = _audit + " oC:i=" + _i;
    }

    public int outputPre(Stream str)
    {
      int b = 0;

      if (done())
        return 0;

      if (atCommon())
      {
        Console.Error.WriteLine("outputPre atCommon");
        log("p=@C");
      }

      // Writes everything from the read point up to the common point. The result is zero when the
      // read point is already there.
      str.Write(_con, _i, b = _icommon - _i);
      logchunk("p", b);

      _i = _icommon;
      _audit = _audit + " oP:i=" + _i;

      return b;
    }

    public static int outputCommon(Stream str, StremSlide fs0, StremSlide fs1)
    {
      int i = 0;
      // The common length is the run of equal bytes from each read point. The run is bounded by
      // the data both streams hold: rat(i) needs i + 1 bytes.
      while (fs0.has(i + 1) && fs1.has(i + 1) && fs0.rat(i) == fs1.rat(i))
      {
        i++;

      }

      if (i < 90)
        Console.Error.WriteLine("oC() colen=" + i);

      fs0._outputCommon(str, i);
      // Both streams advance by the same length, but only fs0's bytes are written.
      fs1._outputCommon(null, i);

      // SEEK NEXT COMMON
      findCommon(fs0, fs1);

      return i;
    }

    private int find(byte[] ao, int bego, int len, int maxoff)
    {
      if (ao == null)
        return -4;

      if (ao.Length < bego + len)
        return -3;

      if (!has(len))
        return -2;

      int j;
      int i = _i;
      // The last candidate start is the earlier of _i + maxoff and _end - len, so a full match of
      // len bytes always fits before _end.
      int iend = (i + maxoff > _end - len ? _end - len : i + maxoff);
      byte b0 = ao[bego];
      while (i <= iend)
      {
        // IndexOf searches up to the array's end, past iend, so the bound check after it is
        // needed.
        i = Array.IndexOf<byte>(_con, b0, i);
        if (i < 0 || i > iend)
          return -1;

        // Now i is a candidate start position.

        for (j = 1; j < len && _con[i + j] == ao[bego + j]; j++)
          ;
        if (j >= len)
          return i;

        // not a full match here, maybe a later start is.

        i = i + 1;
      }

      return -1;
    }

    public static bool findCommon(StremSlide fs0, StremSlide fs1)
    {
      __lastFCDbg = "";
      int fs0_comaft = -4;
      int fs1_comaft = -4;
      int adv;

      for (adv = 0; adv <= 204; adv += 10)
      {
        // Each pass probes 33 bytes taken adv bytes past fs0's read point, within the next 170
        // bytes of fs1, and the reverse. The has(adv + 45) check keeps 12 bytes beyond the probe
        // window.
        fs1_comaft = fs0.has(adv + 45) ? fs1.find(fs0._con, fs0._i + adv, 33, 170) : -3;
        fs0_comaft = fs1.has(adv + 45) ? fs0.find(fs1._con, fs1._i + adv, 33, 170) : -3;
        // Only -1 means not found within reach; -2, -3 or -4 mean a buffer could not hold the
        // probe, and both common points are then set to each stream's _end.
        if (fs1_comaft < -1 || fs0_comaft < -1)
        {
          // Out of buffer, general failure is -2 
          Console.Error.WriteLine("findCommon oflow, adv=" + adv + ", " + fs1_comaft + ", " + fs0_comaft);

          fs0.setCommon(-1);
          fs1.setCommon(-1);
          return false;
        }

        // not found in either stream
        if (fs1_comaft < 0 && fs0_comaft < 0)
          continue;

        if (fs0_comaft >= 0)
          __lastFCDbg += ", " + fs1.toSt() + (fs1._i + adv) + " found @ " + fs0.toSt() + fs0_comaft;

        if (fs1_comaft >= 0)
          __lastFCDbg += ", " + fs0.toSt() + (fs0._i + adv) + " found @ " + fs1.toSt() + fs1_comaft;

        // choose closest in any stream for symmetry
        if (fs0_comaft >= 0 && (fs1_comaft < 0 || fs1_comaft - fs1._i > fs0_comaft - fs0._i))
        {
          fs1_comaft = fs1._i + adv;
          break;
        }
        if (fs1_comaft >= 0)
        {
          fs0_comaft = fs0._i + adv;
          break;
        }
      }

      // Only reached when no break happened: adv runs 0, 10, ..., 200 and leaves the loop at 210.
      if (adv > 204)
      {
        throw new Exception("findCommon fail, " + fs0.toSt() + ", " + fs1.toSt());
      }

      // backtracking
      while ((fs0_comaft - fs0._i) * (fs1_comaft - fs1._i) > 0
        && fs0.before(fs0_comaft) == fs1.before(fs1_comaft))
      {
        fs0_comaft--; fs1_comaft--;
      }
      __lastFCDbg += ", backed up to " + fs0.toSt() + fs0_comaft + "," + fs1.toSt() + fs1_comaft;

      fs0.setCommon(fs0_comaft);
      fs1.setCommon(fs1_comaft);

      return true;
    }
  }
}
