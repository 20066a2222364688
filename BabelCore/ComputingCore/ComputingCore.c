/*
 * ComputingCore: the native simulation behind BabelTower (DllImport "ComputingCore.dll").
 * Init takes copies of the point and connector records that BabelTower.InitComputingCore writes,
 * Calculate advances them by one step as the managed branch of BabelTower.Step does, GetData
 * writes them back for BabelTower.UpdateData and Cleanup frees them.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

/* 24 bytes a point, in the order InitComputingCore writes them. */
typedef struct
{
	float X, Y, VX, VY, M;
	int Pinned;
} PointRecord;

/* 28 bytes a connector. */
typedef struct
{
	int LengthPercent;
	int Broken;
	float k;
	float OriginalLength;
	int A, B;
	int MaxP;
} ConnectorRecord;

/* One stage's increment: the change of position and of velocity per unit of time. */
typedef struct
{
	float X, Y, VX, VY;
} Increment;

static float Damping, Gravity, Ground;
static int PointCount, ConnectorCount;
static PointRecord *Points, *Start;
static ConnectorRecord *Connectors;
static float *FX, *FY;
static Increment *Stages[4];

static float Length(ConnectorRecord *C)
{
	float DX = Points[C->A].X - Points[C->B].X, DY = Points[C->A].Y - Points[C->B].Y;
	return (float)sqrt(DX * DX + DY * DY);
}

/* Adds the pull or push of one connector to its two ends (Connector and Rope.CalculateForces). */
static void ConnectorForces(ConnectorRecord *C)
{
	float AConn, DLen, Force, SFX, SFY;
	if (C->Broken)
		return;
	AConn = Length(C);
	DLen = AConn - C->OriginalLength;
	if (C->k > 0)
	{
		Force = DLen * C->k / 2;
	}
	else
	{
		/* A rope pulls only while longer than its length, and no more once past MaxP. */
		if (DLen < 0)
		{
			C->LengthPercent = 100;
			return;
		}
		C->LengthPercent = (int)(100 * AConn / C->OriginalLength);
		if (abs(C->LengthPercent - 100) > C->MaxP)
			return;
		Force = DLen * fabsf(C->k) / 2;
	}
	SFX = Force * (Points[C->B].X - Points[C->A].X) / AConn;
	SFY = Force * (Points[C->B].Y - Points[C->A].Y) / AConn;
	FX[C->A] += SFX;
	FY[C->A] += SFY;
	FX[C->B] -= SFX;
	FY[C->B] -= SFY;
}

/* Connector and Rope.CheckIfBroken. */
static void CheckIfBroken(ConnectorRecord *C)
{
	float AConn = Length(C);
	if (C->k < 0 && AConn - C->OriginalLength < 0)
	{
		C->LengthPercent = 100;
		return;
	}
	C->LengthPercent = (int)(100 * AConn / C->OriginalLength);
	if ((C->k < 0 ? C->LengthPercent - 100 : abs(C->LengthPercent - 100)) > C->MaxP)
		C->Broken = 1;
}

/* Evaluates the forces at the current positions and stores the increment of each free point
   (BabelTower.CalculateNextState with step 1, gravity as ModifyForces). */
static void Evaluate(Increment *Stage)
{
	int i;
	memset(FX, 0, PointCount * sizeof(float));
	memset(FY, 0, PointCount * sizeof(float));
	for (i = 0; i < ConnectorCount; i++)
		ConnectorForces(&Connectors[i]);
	for (i = 0; i < PointCount; i++)
	{
		if (Points[i].Pinned)
			continue;
		FY[i] += Gravity * Points[i].M;
		Stage[i].VX = FX[i] / Points[i].M;
		Stage[i].VY = FY[i] / Points[i].M;
		Stage[i].X = Stage[i].VX + Points[i].VX;
		Stage[i].Y = Stage[i].VY + Points[i].VY;
	}
}

void Cleanup(void)
{
	int i;
	free(Points);
	free(Start);
	free(Connectors);
	free(FX);
	free(FY);
	for (i = 0; i < 4; i++)
	{
		free(Stages[i]);
		Stages[i] = NULL;
	}
	Points = Start = NULL;
	Connectors = NULL;
	FX = FY = NULL;
	PointCount = ConnectorCount = 0;
}

void Init(float *F, float *G, float *LowestPoint, int NewPointCount, unsigned char *NewPoints, int NewConnectorCount, unsigned char *NewConnectors)
{
	int i;
	Cleanup();
	Damping = *F;
	Gravity = *G;
	Ground = *LowestPoint;
	PointCount = NewPointCount;
	ConnectorCount = NewConnectorCount;
	Points = malloc((PointCount + 1) * sizeof(PointRecord));
	Start = malloc((PointCount + 1) * sizeof(PointRecord));
	Connectors = malloc((ConnectorCount + 1) * sizeof(ConnectorRecord));
	FX = malloc((PointCount + 1) * sizeof(float));
	FY = malloc((PointCount + 1) * sizeof(float));
	for (i = 0; i < 4; i++)
		Stages[i] = calloc(PointCount + 1, sizeof(Increment));
	memcpy(Points, NewPoints, PointCount * sizeof(PointRecord));
	memcpy(Connectors, NewConnectors, ConnectorCount * sizeof(ConnectorRecord));
}

/* Four force evaluations, the second and third from the start state moved by half a step, the
   fourth by a whole step, combined 1/6, 1/3, 1/3, 1/6 into the velocity; then damping, the move
   and the breaking rules. */
void Calculate(float *Step)
{
	float H = *Step;
	int i, s;
	memcpy(Start, Points, PointCount * sizeof(PointRecord));
	for (s = 0; s < 4; s++)
	{
		Evaluate(Stages[s]);
		for (i = 0; i < PointCount; i++)
		{
			if (Points[i].Pinned)
				continue;
			Points[i] = Start[i];
			if (s < 3)
			{
				float Part = s < 2 ? 0.5F : 1;
				Points[i].X += Stages[s][i].X * H * Part;
				Points[i].Y += Stages[s][i].Y * H * Part;
				Points[i].VX += Stages[s][i].VX * H * Part;
				Points[i].VY += Stages[s][i].VY * H * Part;
			}
		}
	}
	for (i = 0; i < PointCount; i++)
	{
		if (Points[i].Pinned)
			continue;
		Points[i].VX += Stages[0][i].VX * H / 6 + Stages[1][i].VX * H / 3 + Stages[2][i].VX * H / 3 + Stages[3][i].VX * H / 6;
		Points[i].VY += Stages[0][i].VY * H / 6 + Stages[1][i].VY * H / 3 + Stages[2][i].VY * H / 3 + Stages[3][i].VY * H / 6;
		Points[i].VX *= (1 - Damping * H);
		Points[i].VY *= (1 - Damping * H);
		Points[i].X += Points[i].VX * H;
		Points[i].Y += Points[i].VY * H;
		/* The ground stops a falling point. */
		if (Points[i].Y > Ground)
		{
			Points[i].Y = Ground;
			if (Points[i].VY > 0)
				Points[i].VY = 0;
		}
	}
	for (i = 0; i < ConnectorCount; i++)
		CheckIfBroken(&Connectors[i]);
}

void GetData(int GetPointCount, unsigned char *GetPoints, int GetConnectorCount, unsigned char *GetConnectors)
{
	memcpy(GetPoints, Points, (GetPointCount < PointCount ? GetPointCount : PointCount) * sizeof(PointRecord));
	memcpy(GetConnectors, Connectors, (GetConnectorCount < ConnectorCount ? GetConnectorCount : ConnectorCount) * sizeof(ConnectorRecord));
}
