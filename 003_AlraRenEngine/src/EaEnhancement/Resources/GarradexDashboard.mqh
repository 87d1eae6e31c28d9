//+------------------------------------------------------------------+
//| GARRADEX Portfolio Dashboard: on-chart account, risk and strategy |
//| panel. Inlined into the EA by the enhancer (no #include).         |
//+------------------------------------------------------------------+
class CGarradexDashboard
  {
private:
   string            m_prefix;
   string            m_title;
   string            m_names[];
   double            m_dayStartBalance;
   double            m_peakEquity;
   bool              m_killed;
   int               m_tab;
   void              Label(const int row,const string text,const color clr)
     {
      string name=m_prefix+"_L"+IntegerToString(row);
      if(ObjectFind(0,name)<0)
        {
         ObjectCreate(0,name,OBJ_LABEL,0,0,0);
         ObjectSetInteger(0,name,OBJPROP_CORNER,CORNER_LEFT_UPPER);
         ObjectSetInteger(0,name,OBJPROP_FONTSIZE,9);
         ObjectSetString(0,name,OBJPROP_FONT,"Consolas");
        }
      ObjectSetInteger(0,name,OBJPROP_XDISTANCE,GARRADEX_Dash_PosX+6);
      ObjectSetInteger(0,name,OBJPROP_YDISTANCE,GARRADEX_Dash_PosY+6+row*16);
      ObjectSetInteger(0,name,OBJPROP_COLOR,clr);
      ObjectSetString(0,name,OBJPROP_TEXT,text);
     }
   void              Button(const string id,const int x,const string text)
     {
      string name=m_prefix+"_B"+id;
      if(ObjectFind(0,name)<0)
         ObjectCreate(0,name,OBJ_BUTTON,0,0,0);
      ObjectSetInteger(0,name,OBJPROP_XDISTANCE,GARRADEX_Dash_PosX+x);
      ObjectSetInteger(0,name,OBJPROP_YDISTANCE,GARRADEX_Dash_PosY+6+12*16);
      ObjectSetInteger(0,name,OBJPROP_XSIZE,90);
      ObjectSetInteger(0,name,OBJPROP_YSIZE,18);
      ObjectSetString(0,name,OBJPROP_TEXT,text);
     }
public:
   bool              Killed(void) const { return m_killed; }
   void              Init(const string title,const string &names[])
     {
      m_prefix=GARRADEX_Dash_Name;
      m_title=title;
      ArrayCopy(m_names,names);
      m_dayStartBalance=AccountInfoDouble(ACCOUNT_BALANCE);
      m_peakEquity=AccountInfoDouble(ACCOUNT_EQUITY);
      m_killed=false;
      m_tab=GARRADEX_Dash_DefaultTab<0 ? 0 : GARRADEX_Dash_DefaultTab;
      if(GARRADEX_Dash_Persist && GlobalVariableCheck(m_prefix+"_tab"))
         m_tab=(int)GlobalVariableGet(m_prefix+"_tab");
      Button("0",6,"Account");
      Button("1",100,"Risk");
      Button("2",194,"Strategies");
      if(GARRADEX_Dash_KillSwitch)
         Button("K",288,"Kill switch");
      OnTimer();
     }
   void              Deinit(void)
     {
      if(GARRADEX_Dash_Persist)
         GlobalVariableSet(m_prefix+"_tab",m_tab);
      ObjectsDeleteAll(0,m_prefix);
     }
   void              OnTimer(void)
     {
      double balance=AccountInfoDouble(ACCOUNT_BALANCE);
      double equity=AccountInfoDouble(ACCOUNT_EQUITY);
      double margin=AccountInfoDouble(ACCOUNT_MARGIN);
      double level=margin>0 ? equity/margin*100.0 : 0.0;
      m_peakEquity=MathMax(m_peakEquity,equity);
      double dayLoss=m_dayStartBalance>0 ? (m_dayStartBalance-equity)/m_dayStartBalance*100.0 : 0.0;
      double drawdown=m_peakEquity>0 ? (m_peakEquity-equity)/m_peakEquity*100.0 : 0.0;
      for(int i=0;i<12;i++)
         Label(i,"",clrSilver);
      Label(0,m_title+(GARRADEX_Dash_Developer!="" ? "  by "+GARRADEX_Dash_Developer : ""),clrWhite);
      if(m_tab==0)
        {
         Label(1,StringFormat("Balance  %.2f",balance),clrSilver);
         Label(2,StringFormat("Equity   %.2f",equity),clrSilver);
         Label(3,StringFormat("Margin   %.2f  level %.0f%%",margin,level),clrSilver);
         Label(4,StringFormat("Profit   %.2f",AccountInfoDouble(ACCOUNT_PROFIT)),clrSilver);
        }
      else
         if(m_tab==1)
           {
            Label(1,StringFormat("Daily loss  %.2f%% / %.2f%%",dayLoss,GARRADEX_Dash_DailyLossPct),dayLoss>=GARRADEX_Dash_DailyLossPct ? clrRed : clrSilver);
            Label(2,StringFormat("Drawdown    %.2f%% / %.2f%%",drawdown,GARRADEX_Dash_MaxDDPct),drawdown>=GARRADEX_Dash_MaxDDPct ? clrRed : clrSilver);
            Label(3,StringFormat("Margin lvl  %.0f%% (warn %.0f, lock %.0f)",level,GARRADEX_Dash_MarginWarn,GARRADEX_Dash_MarginLock),
                  margin>0 && level<GARRADEX_Dash_MarginWarn ? clrOrange : clrSilver);
            Label(4,StringFormat("Max risk per trade %.2f%%",GARRADEX_Dash_MaxRiskPct),clrSilver);
           }
         else
            for(int i=0;i<ArraySize(m_names) && i<10;i++)
               Label(1+i,m_names[i],clrSilver);
      if(GARRADEX_Dash_StatusBar)
         Label(11,m_killed ? "KILL SWITCH ON: no new entries" : "Running",m_killed ? clrRed : clrLime);
      ChartRedraw(0);
     }
   void              OnChartEvent(const int id,const long &lparam,const double &dparam,const string &sparam)
     {
      if(id!=CHARTEVENT_OBJECT_CLICK || StringFind(sparam,m_prefix+"_B")!=0)
         return;
      string key=StringSubstr(sparam,StringLen(m_prefix)+2);
      if(key=="K")
         m_killed=!m_killed;
      else
         m_tab=(int)StringToInteger(key);
      ObjectSetInteger(0,sparam,OBJPROP_STATE,false);
      OnTimer();
     }
  };
