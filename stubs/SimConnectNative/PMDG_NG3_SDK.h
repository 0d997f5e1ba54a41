/*
 * Stand-in for PMDG_NG3_SDK.h, the PMDG 737 SDK header that PmdgNg3SdkFieldCatalog reads the
 * PMDG_NG3_Data layout from. Written from the field names PmdgNg3DataDecoder reads, plus a few
 * fields of other types so that C alignment matters; not the SDK's real layout.
 * Point PMDG_NG3_SDK_HEADER at this file to use it.
 */
#ifndef PMDG_NG3_SDK_H
#define PMDG_NG3_SDK_H

struct PMDG_NG3_Data
{
    unsigned short AircraftModel;
    unsigned char  COMM_NoSmokingSelector;     /* 0 OFF, 1 ON, 2 AUTO */
    unsigned char  COMM_FastenBeltsSelector;   /* 0 OFF, 1 ON, 2 AUTO */
    char           FMC_FlightNumber[9];
    float          FMC_CruiseAltitudeFt;
    unsigned char  ENG_StartSelector[2];       /* per engine: 0 GRD, 1 OFF, 2 CONT, 3 FLT */
    bool           LTS_AntiCollisionSw;
    unsigned char  LTS_PositionSw;             /* 0 OFF, 1 STEADY, 2 STROBE & STEADY */
    short          FUEL_CenterTankKg;
    bool           DOOR_annunFWD_ENTRY;
    bool           DOOR_annunFWD_SERVICE;
    bool           DOOR_annunAIRSTAIR;
    bool           DOOR_annunLEFT_FWD_OVERWING;
    bool           DOOR_annunRIGHT_FWD_OVERWING;
    bool           DOOR_annunFWD_CARGO;
    bool           DOOR_annunEQUIP;
    bool           DOOR_annunLEFT_AFT_OVERWING;
    bool           DOOR_annunRIGHT_AFT_OVERWING;
    bool           DOOR_annunAFT_CARGO;
    bool           DOOR_annunAFT_ENTRY;
    bool           DOOR_annunAFT_SERVICE;
    double         FMC_GrossWeightKg;
    int            MCP_Altitude;
    bool           MCP_LNAV_Active;
    bool           MCP_VNAV_Active;
};

#endif
