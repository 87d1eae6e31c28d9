// NHS_ENHANCEMENT_BLOCK_BEGIN
//+------------------------------------------------------------------+
//| BEGIN GARRADEX ENHANCEMENT RUNTIME                                |
//+------------------------------------------------------------------+
// GARRADEX_MM_SUITE_INJECTED
// NHS_MM_SUITE_INJECTED
input group "GARRADEX Money Management"
input bool   NHS_MM_Enable = {{MM_ENABLE}};
input int    NHS_MM_Method = {{METHOD}};            // 0 fixed, 1 risk % equity, 2 risk % balance, 3 proportional
input double NHS_MM_FixedSize = {{FIXED}};
input double NHS_MM_RiskPctEquity = {{RISK_EQ}};
input int    NHS_MM_SLPtsEquity = {{SL_EQ}};
input double NHS_MM_RiskPctBalance = {{RISK_BAL}};
input int    NHS_MM_SLPtsBalance = {{SL_BAL}};
input double NHS_MM_BaseEquity = {{BASE_EQ}};
input double NHS_MM_BaseLotSize = {{BASE_LOT}};
input int    NHS_MM_PropMode = {{PROP_MODE}};           // method 3: 0 linear, 1 square root of the equity ratio
input double NHS_MM_MinLots = {{MIN_LOTS}};
input double NHS_MM_MaxLots = {{MAX_LOTS}};
input double NHS_MM_LotsIfNoMM = {{NO_MM}};
input int    NHS_MM_Decimals = {{DECIMALS}};
input bool   NHS_MM_AllowMartingale = {{MART}};
input double NHS_MM_MartLotsStart = {{MART_START}};
input double NHS_MM_MartMultiplier = {{MART_MULT}};
input int    NHS_MM_MartMaxSteps = {{MART_STEPS}};
input bool   NHS_MM_MartSeparateByDir = {{MART_SEP}};
input double NHS_MM_MartMaxRiskReset = {{MART_RISK_RESET}}; // back to step 0 when a step would risk more (account currency, 0 off)
input int    NHS_MM_MartSlPtsFallback = {{MART_SL_FALLBACK}}; // stop in points for that risk when the entry has none
input int    NHS_MM_MartScopeMode = {{MART_SCOPE}};      // 0 per strategy, 1 one step for the whole portfolio
input bool   NHS_MM_IncreaseAfterWin = {{WIN}};
input bool   NHS_MM_IncreaseAfterLoss = {{LOSS}};
input group "GARRADEX Entry gates"
input bool   NHS_Spread_Enable = {{SPREAD}};
input int    NHS_Spread_MaxPts = {{SPREAD_MAX}};
input bool   NHS_Session_Enable = {{SESSION}};
input int    NHS_Session_StartHour = {{SESSION_START}};
input int    NHS_Session_EndHour = {{SESSION_END}};
input bool   NHS_LotCap_Enable = {{LOTCAP}};
input double NHS_LotCap_Max = {{LOTCAP_MAX}};
input bool   NHS_DailyPL_Enable = {{DAILYPL}};
input double NHS_DailyPL_LossPct = {{DAILY_LOSS}};
input double NHS_DailyPL_ProfitPct = {{DAILY_PROFIT}};
input bool   NHS_ConsecHalt_Enable = {{CONSEC}};
input int    NHS_ConsecHalt_MaxLosses = {{CONSEC_MAX}};
input bool   NHS_DailyTradeLimit_Enable = {{TRADELIMIT}};
input int    NHS_DailyTradeLimit_Max = {{TRADELIMIT_MAX}};
input bool   NHS_Cooldown_Enable = {{COOLDOWN}};
input int    NHS_Cooldown_Secs = {{COOLDOWN_SECS}};
input bool   NHS_News_Enable = {{NEWS}};
input bool   NHS_NewsNamed_Enable = {{NEWSNAMED}};
input int    NHS_News_MinutesBefore = {{NEWS_BEFORE}};
input int    NHS_News_MinutesAfter = {{NEWS_AFTER}};
input bool   NHS_TestOpenPricesOnly = {{TEST_OPEN_PRICES}};
input group "GARRADEX Global exits"
input bool   ENH_GlobalNBarsExit_Enable = {{NBARS}};
input int    ENH_GlobalNBarsExit_Count = {{NBARS_COUNT}};
input bool   ENH_GlobalExits_Enable = {{EXITS}};
input int    ENH_GlobalExits_SL = {{EXITS_SL}};
input int    ENH_GlobalExits_TP = {{EXITS_TP}};
input int    ENH_GlobalExits_BE = {{EXITS_BE}};
input bool   ENH_GlobalRegime_Enable = {{REGIME}};
input int    ENH_GlobalRegime_ATRPeriod = {{R0}};
input int    ENH_GlobalRegime_TrendPeriod = {{R1}};
input double ENH_GlobalRegime_SqueezeThr = {{R2}};
input double ENH_GlobalRegime_BreakoutPct = {{R3}};
input double ENH_GlobalRegime_ScoreMargin = {{R4}};
input int    ENH_GlobalRegime_ConfirmBars = {{R5}};
input group "GARRADEX Execution and ATR"
input int    ENH_TradeRetryCount = {{RETRY}};
input int    ENH_TradeRetryWaitMs = {{RETRY_WAIT}};
input bool   ENH_ATRSL_Enable = {{ATRSL}};
input bool   GARRADEX_ATRTP_Enable = {{ATRTP}};
input bool   GARRADEX_ATRBE_Enable = {{ATRBE}};
input bool   GARRADEX_ATRTSL_Enable = {{ATRTSL}};
input int    GARRADEX_ATR_Period = {{ATR_PERIOD}};
input double GARRADEX_ATRSL_Mult = {{ATR_SL}};
input double GARRADEX_ATRTP_Mult = {{ATR_TP}};
input double GARRADEX_ATRBE_Mult = {{ATR_BE}};
input double GARRADEX_ATRTSL_Mult = {{ATR_TSL}};
input bool   NHS_CSVLogger_Enable = {{CSV}};
input string NHS_CSVLogger_File = "{{CSV_FILE}}";
input bool   ENH_EnrichComment_Enable = {{ENRICH}};
input string ENH_Comment_Prefix = "{{ENRICH_PREFIX}}";

bool GARRADEX_TickCache()
  {
   static datetime lastBar = 0;
   datetime bar = iTime(_Symbol, PERIOD_CURRENT, 0);
   if(bar == lastBar)
      return false;
   lastBar = bar;
   return true;
  }
bool NHS_TickCache() { return GARRADEX_TickCache(); }

#ifdef PORTFOLIO_SIZE
#define GARRADEX_MM_MART_ROWS PORTFOLIO_SIZE
#else
#define GARRADEX_MM_MART_ROWS 1
#endif
// Martingale steps by strategy (one row under scope 1) and direction (long, short; one column when not separated).
int      g_garradex_mm_mart_step[GARRADEX_MM_MART_ROWS][2];
int      g_garradex_mm_mart_last_dir = 0;
int      g_garradex_consec_losses = 0;
int      g_garradex_trades_today = 0;
datetime g_garradex_day = 0;
datetime g_garradex_cooldown_until = 0;
double   g_garradex_day_start_equity = 0;
int      g_garradex_atr_handle = INVALID_HANDLE;
int      g_garradex_csv = INVALID_HANDLE;
ulong    g_garradex_last_deal = 0;

double GARRADEX_MM_NormalizeLots(double lots)
  {
   double step = SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_STEP);
   if(step > 0)
      lots = MathFloor(lots / step) * step;
   lots = NormalizeDouble(lots, NHS_MM_Decimals);
   lots = MathMax(lots, MathMax(NHS_MM_MinLots, SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_MIN)));
   return MathMin(lots, MathMin(NHS_MM_MaxLots, SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_MAX)));
  }

// Money one lot loses over slPts points; 0 when the symbol gives no tick value.
double GARRADEX_MM_LossPerLot(int slPts)
  {
   double tickValue = SymbolInfoDouble(_Symbol, SYMBOL_TRADE_TICK_VALUE);
   double tickSize = SymbolInfoDouble(_Symbol, SYMBOL_TRADE_TICK_SIZE);
   return slPts > 0 && tickValue > 0 && tickSize > 0 ? slPts * _Point / tickSize * tickValue : 0;
  }

double GARRADEX_MM_RiskLots(double riskPct, double base, int slPts)
  {
   double lossPerLot = GARRADEX_MM_LossPerLot(slPts);
   if(lossPerLot <= 0)
      return NHS_MM_LotsIfNoMM;
   return base * riskPct / 100.0 / lossPerLot;
  }

// The martingale row of a strategy: its own under scope 0, the shared one under scope 1.
int GARRADEX_MM_MartRow(int strategy)
  {
   return NHS_MM_MartScopeMode == 0 && strategy >= 0 && strategy < GARRADEX_MM_MART_ROWS ? strategy : 0;
  }
int GARRADEX_MM_MartCol(int dir) { return NHS_MM_MartSeparateByDir && dir < 0 ? 1 : 0; }

double NHS_MM_ComputeLot(int stopLossPts = 0)
  {
   if(!NHS_MM_Enable)
      return GARRADEX_MM_NormalizeLots(NHS_MM_LotsIfNoMM);
   double lots = NHS_MM_FixedSize;
   if(NHS_MM_Method == 1)
      lots = GARRADEX_MM_RiskLots(NHS_MM_RiskPctEquity, AccountInfoDouble(ACCOUNT_EQUITY), stopLossPts > 0 ? stopLossPts : NHS_MM_SLPtsEquity);
   else if(NHS_MM_Method == 2)
      lots = GARRADEX_MM_RiskLots(NHS_MM_RiskPctBalance, AccountInfoDouble(ACCOUNT_BALANCE), stopLossPts > 0 ? stopLossPts : NHS_MM_SLPtsBalance);
   else if(NHS_MM_Method == 3 && NHS_MM_BaseEquity > 0)
     {
      double ratio = AccountInfoDouble(ACCOUNT_EQUITY) / NHS_MM_BaseEquity;
      lots = NHS_MM_BaseLotSize * (NHS_MM_PropMode == 1 ? MathSqrt(ratio) : ratio);
     }
   int row = 0, col = GARRADEX_MM_MartCol(g_garradex_mm_mart_last_dir);
#ifdef PORTFOLIO_SIZE
   row = GARRADEX_MM_MartRow(g_activeStrategyIndex);
#endif
   if(NHS_MM_AllowMartingale && g_garradex_mm_mart_step[row][col] > 0)
     {
      double martLots = NHS_MM_MartLotsStart * MathPow(NHS_MM_MartMultiplier, MathMin(g_garradex_mm_mart_step[row][col], NHS_MM_MartMaxSteps));
      double risk = martLots * GARRADEX_MM_LossPerLot(stopLossPts > 0 ? stopLossPts : NHS_MM_MartSlPtsFallback);
      if(NHS_MM_MartMaxRiskReset > 0 && risk > NHS_MM_MartMaxRiskReset)
         g_garradex_mm_mart_step[row][col] = 0;
      else
         lots = martLots;
     }
   if(NHS_LotCap_Enable)
      lots = MathMin(lots, NHS_LotCap_Max);
   return GARRADEX_MM_NormalizeLots(lots);
  }
double GARRADEX_MM_ComputeLot(int stopLossPts = 0) { return NHS_MM_ComputeLot(stopLossPts); }
#define GARRADEX_MM_MaxLots NHS_MM_MaxLots

void GARRADEX_DayRoll()
  {
   datetime day = iTime(_Symbol, PERIOD_D1, 0);
   if(day == g_garradex_day)
      return;
   g_garradex_day = day;
   g_garradex_trades_today = 0;
   g_garradex_day_start_equity = AccountInfoDouble(ACCOUNT_EQUITY);
  }

// The last closed deal of this EA's magic range, for the trade-update hooks.
bool GARRADEX_LastClosedDeal(double &profit, int &strategy, int &dir)
  {
   if(!HistorySelect(TimeCurrent() - 86400 * 7, TimeCurrent()))
      return false;
   for(int i = HistoryDealsTotal() - 1; i >= 0; i--)
     {
      ulong deal = HistoryDealGetTicket(i);
      if(HistoryDealGetInteger(deal, DEAL_ENTRY) != DEAL_ENTRY_OUT || HistoryDealGetString(deal, DEAL_SYMBOL) != _Symbol)
         continue;
      if(deal == g_garradex_last_deal)
         return false;
      g_garradex_last_deal = deal;
      profit = HistoryDealGetDouble(deal, DEAL_PROFIT) + HistoryDealGetDouble(deal, DEAL_SWAP) + HistoryDealGetDouble(deal, DEAL_COMMISSION);
      // A selling exit closes a long position.
      dir = HistoryDealGetInteger(deal, DEAL_TYPE) == DEAL_TYPE_SELL ? 1 : -1;
      strategy = 0;
#ifdef PORTFOLIO_SIZE
      strategy = (int)(HistoryDealGetInteger(deal, DEAL_MAGIC) - Base_Magic_Number);
#endif
      return true;
     }
   return false;
  }

void NHS_MM_OnTradeUpdate()
  {
   double profit;
   int strategy, dir;
   if(!GARRADEX_LastClosedDeal(profit, strategy, dir))
      return;
   int row = GARRADEX_MM_MartRow(strategy), col = GARRADEX_MM_MartCol(dir);
   bool step = (profit < 0 && NHS_MM_IncreaseAfterLoss) || (profit > 0 && NHS_MM_IncreaseAfterWin);
   g_garradex_mm_mart_step[row][col] = step ? MathMin(g_garradex_mm_mart_step[row][col] + 1, NHS_MM_MartMaxSteps) : 0;
   g_garradex_consec_losses = profit < 0 ? g_garradex_consec_losses + 1 : 0;
  }
void GARRADEX_MM_OnTradeUpdate() { NHS_MM_OnTradeUpdate(); }

bool NHS_Spread_OK() { return !NHS_Spread_Enable || SymbolInfoInteger(_Symbol, SYMBOL_SPREAD) <= NHS_Spread_MaxPts; }

bool NHS_Session_IsAllowed()
  {
   if(!NHS_Session_Enable)
      return true;
   MqlDateTime t;
   TimeToStruct(TimeCurrent(), t);
   return NHS_Session_StartHour <= NHS_Session_EndHour
      ? (t.hour >= NHS_Session_StartHour && t.hour < NHS_Session_EndHour)
      : (t.hour >= NHS_Session_StartHour || t.hour < NHS_Session_EndHour);
  }

void NHS_DailyPL_Init() { g_garradex_day = 0; GARRADEX_DayRoll(); }
bool NHS_DailyPL_Check()
  {
   GARRADEX_DayRoll();
   if(!NHS_DailyPL_Enable || g_garradex_day_start_equity <= 0)
      return true;
   double change = (AccountInfoDouble(ACCOUNT_EQUITY) - g_garradex_day_start_equity) / g_garradex_day_start_equity * 100.0;
   return change > -NHS_DailyPL_LossPct && (NHS_DailyPL_ProfitPct <= 0 || change < NHS_DailyPL_ProfitPct);
  }

bool NHS_ConsecHalt_OK() { return !NHS_ConsecHalt_Enable || g_garradex_consec_losses < NHS_ConsecHalt_MaxLosses; }
void NHS_ConsecHalt_TradeUpdate() { NHS_MM_OnTradeUpdate(); }
void GARRADEX_ConsecHalt_TradeUpdate() { NHS_ConsecHalt_TradeUpdate(); }

int  NHS_DailyTradeLimit_Count() { GARRADEX_DayRoll(); return g_garradex_trades_today; }
bool NHS_DailyTradeLimit_OK() { return !NHS_DailyTradeLimit_Enable || NHS_DailyTradeLimit_Count() < NHS_DailyTradeLimit_Max; }
void NHS_DailyTradeLimit_TradeUpdate() { GARRADEX_DayRoll(); g_garradex_trades_today++; }
void GARRADEX_DailyTradeLimit_TradeUpdate() { NHS_DailyTradeLimit_TradeUpdate(); }

bool NHS_Cooldown_OK() { return !NHS_Cooldown_Enable || TimeCurrent() >= g_garradex_cooldown_until; }
void NHS_Cooldown_Trigger() { g_garradex_cooldown_until = TimeCurrent() + NHS_Cooldown_Secs; }
void GARRADEX_Cooldown_Trigger() { NHS_Cooldown_Trigger(); }

// High-impact events of the symbol's currencies from the terminal's economic calendar.
bool GARRADEX_NewsNear()
  {
   MqlCalendarValue values[];
   datetime now = TimeCurrent();
   string currencies[2];
   currencies[0] = SymbolInfoString(_Symbol, SYMBOL_CURRENCY_BASE);
   currencies[1] = SymbolInfoString(_Symbol, SYMBOL_CURRENCY_PROFIT);
   for(int c = 0; c < 2; c++)
     {
      if(CalendarValueHistory(values, now - NHS_News_MinutesAfter * 60, now + NHS_News_MinutesBefore * 60, NULL, currencies[c]) <= 0)
         continue;
      for(int i = 0; i < ArraySize(values); i++)
        {
         MqlCalendarEvent ev;
         if(CalendarEventById(values[i].event_id, ev) && ev.importance == CALENDAR_IMPORTANCE_HIGH)
            return true;
        }
     }
   return false;
  }
bool NHS_NewsNamed_OK() { return !NHS_NewsNamed_Enable || !GARRADEX_NewsNear(); }

void NHS_News_ClosePositions()
  {
   if(!NHS_News_Enable || !GARRADEX_NewsNear())
      return;
   CTrade trade;
   for(int i = PositionsTotal() - 1; i >= 0; i--)
     {
      ulong ticket = PositionGetTicket(i);
      if(ticket > 0 && PositionGetString(POSITION_SYMBOL) == _Symbol)
         trade.PositionClose(ticket);
     }
  }
void GARRADEX_News_ClosePositions() { NHS_News_ClosePositions(); }

bool NHS_EnhancementAllowNewEntry(double &size, int type)
  {
   if(NHS_LotCap_Enable)
      size = MathMin(size, NHS_LotCap_Max);
   return NHS_Spread_OK() && NHS_Session_IsAllowed() && NHS_DailyPL_Check() && NHS_ConsecHalt_OK()
      && NHS_DailyTradeLimit_OK() && NHS_Cooldown_OK() && NHS_NewsNamed_OK();
  }
bool GARRADEX_EnhancementAllowNewEntry(double &size, int type) { return NHS_EnhancementAllowNewEntry(size, type); }

bool NHS_TestGate()
  {
   if(!NHS_TestOpenPricesOnly || !MQLInfoInteger(MQL_TESTER))
      return true;
   static datetime gateBar = 0;
   datetime bar = iTime(_Symbol, PERIOD_CURRENT, 0);
   if(bar == gateBar)
      return false;
   gateBar = bar;
   return true;
  }
bool GARRADEX_TestGate() { return NHS_TestGate(); }

void NHS_NBars_Check()
  {
   if(!ENH_GlobalNBarsExit_Enable || ENH_GlobalNBarsExit_Count <= 0)
      return;
   CTrade trade;
   int limit = ENH_GlobalNBarsExit_Count * PeriodSeconds(PERIOD_CURRENT);
   for(int i = PositionsTotal() - 1; i >= 0; i--)
     {
      ulong ticket = PositionGetTicket(i);
      if(ticket > 0 && PositionGetString(POSITION_SYMBOL) == _Symbol && TimeCurrent() - (datetime)PositionGetInteger(POSITION_TIME) >= limit)
         trade.PositionClose(ticket);
     }
  }
void GARRADEX_NBars_Check() { NHS_NBars_Check(); }

void NHS_ATRSL_Init() { g_garradex_atr_handle = iATR(_Symbol, PERIOD_CURRENT, GARRADEX_ATR_Period); }
void NHS_ATRSL_Deinit() { if(g_garradex_atr_handle != INVALID_HANDLE) IndicatorRelease(g_garradex_atr_handle); g_garradex_atr_handle = INVALID_HANDLE; }
void GARRADEX_ATRSL_Deinit() { NHS_ATRSL_Deinit(); }

// The current ATR in points times the multiplier; the original value when ATR is not available.
int GARRADEX_ATRPoints(double mult, int fallback)
  {
   if(g_garradex_atr_handle == INVALID_HANDLE)
      NHS_ATRSL_Init();
   double atr[1];
   if(CopyBuffer(g_garradex_atr_handle, 0, 1, 1, atr) != 1 || atr[0] <= 0)
      return fallback;
   return (int)MathRound(atr[0] * mult / _Point);
  }
int NHS_ATRSL_DynamicPoints(int points) { return GARRADEX_ATRPoints(GARRADEX_ATRSL_Mult, points); }
int NHS_ATRTP_DynamicPoints(int points) { return GARRADEX_ATRPoints(GARRADEX_ATRTP_Mult, points); }
int NHS_ATRTSL_DynamicPoints(int points) { return GARRADEX_ATRPoints(GARRADEX_ATRTSL_Mult, points); }
int GARRADEX_ATRSL_DynamicPoints(int points) { return NHS_ATRSL_DynamicPoints(points); }
int GARRADEX_ATRTP_DynamicPoints(int points) { return NHS_ATRTP_DynamicPoints(points); }
int GARRADEX_ATRTSL_DynamicPoints(int points) { return NHS_ATRTSL_DynamicPoints(points); }

void NHS_ATRBE_ManagePositions()
  {
   int trigger = GARRADEX_ATRPoints(GARRADEX_ATRBE_Mult, 0);
   if(trigger <= 0)
      return;
   CTrade trade;
   for(int i = PositionsTotal() - 1; i >= 0; i--)
     {
      ulong ticket = PositionGetTicket(i);
      if(ticket == 0 || PositionGetString(POSITION_SYMBOL) != _Symbol)
         continue;
      double open = PositionGetDouble(POSITION_PRICE_OPEN), sl = PositionGetDouble(POSITION_SL);
      bool buy = PositionGetInteger(POSITION_TYPE) == POSITION_TYPE_BUY;
      double price = buy ? SymbolInfoDouble(_Symbol, SYMBOL_BID) : SymbolInfoDouble(_Symbol, SYMBOL_ASK);
      bool reached = buy ? price - open >= trigger * _Point : open - price >= trigger * _Point;
      bool moved = buy ? sl >= open : (sl > 0 && sl <= open);
      if(reached && !moved)
         trade.PositionModify(ticket, open, PositionGetDouble(POSITION_TP));
     }
  }
void GARRADEX_ATRBE_ManagePositions() { NHS_ATRBE_ManagePositions(); }

void NHS_CSVLogger_Init()
  {
   if(!NHS_CSVLogger_Enable)
      return;
   g_garradex_csv = FileOpen(NHS_CSVLogger_File, FILE_CSV | FILE_READ | FILE_WRITE | FILE_SHARE_READ | FILE_ANSI, ',');
   if(g_garradex_csv != INVALID_HANDLE && FileSize(g_garradex_csv) == 0)
      FileWrite(g_garradex_csv, "time", "symbol", "balance", "equity", "positions");
   if(g_garradex_csv != INVALID_HANDLE)
      FileSeek(g_garradex_csv, 0, SEEK_END);
  }
void NHS_CSVLogger_Tick()
  {
   if(g_garradex_csv == INVALID_HANDLE || !GARRADEX_TickCache())
      return;
   FileWrite(g_garradex_csv, TimeToString(TimeCurrent()), _Symbol, AccountInfoDouble(ACCOUNT_BALANCE), AccountInfoDouble(ACCOUNT_EQUITY), PositionsTotal());
   FileFlush(g_garradex_csv);
  }
void NHS_CSVLogger_Deinit() { if(g_garradex_csv != INVALID_HANDLE) FileClose(g_garradex_csv); g_garradex_csv = INVALID_HANDLE; }
void GARRADEX_CSVLogger_Init() { NHS_CSVLogger_Init(); }
void GARRADEX_CSVLogger_Tick() { NHS_CSVLogger_Tick(); }
void GARRADEX_CSVLogger_Deinit() { NHS_CSVLogger_Deinit(); }

string NHS_EnrichComment(string comment)
  {
   if(!ENH_EnrichComment_Enable)
      return comment;
   return StringSubstr(ENH_Comment_Prefix + "|" + comment, 0, 31);
  }
string GARRADEX_EnrichComment(string comment) { return NHS_EnrichComment(comment); }

//+------------------------------------------------------------------+
//| END GARRADEX ENHANCEMENT RUNTIME                                  |
//+------------------------------------------------------------------+
// NHS_ENHANCEMENT_BLOCK_END
